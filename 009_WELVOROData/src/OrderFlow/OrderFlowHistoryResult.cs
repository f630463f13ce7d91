using WELVORO.Core.MarketData;

namespace WELVORO.Data.OrderFlow;

/// <summary>
/// The fully-materialised result of <see cref="IRithmicOrderFlowHistoryService.LoadRangeAsync"/>
/// — every analytics stream a backtest caller needs, in one bundle. Owned by the caller:
/// nothing is cached or shared (plan §7, "results are not shared singletons").
///
/// Bars carry integer-scale volume + prices; <see cref="SizeScale"/> converts volume back to
/// real contracts and <see cref="TickSize"/> prices to decimal where the source knows them.
/// </summary>
public sealed class OrderFlowHistoryResult
{
    /// <summary>
    /// Marked required, so every object initializer must set Source or the code fails to compile.
    /// </summary>
    public required OrderFlowSourceInfo Source { get; init; }

    /// <summary>Price increment when known (<see cref="OrderFlowSourceInfo.TickSize"/>); null otherwise.</summary>
    public decimal? TickSize { get; init; }

    /// <summary>
    /// Multiply stored-integer volume by this to recover contracts. Always 1 when capture and
    /// replay share one process (in-process capture reads the producer's own scale); a replay
    /// from a file on another machine uses the stored manifest <c>size_scale</c>.
    /// </summary>
    public long SizeScale { get; set; } = 1L;

    /// <summary>
    /// Requested range bounds, fixed at construction; PrintsInRange counts only trades falling
    /// inside them.
    /// </summary>
    public DateTime FromUtc { get; init; }
    public DateTime ToUtc { get; init; }

    /// <summary>
    /// Settable rather than init-only, so a loader can fill streams after construction; Bars alone
    /// starts empty.
    /// </summary>
    public IReadOnlyList<OrderFlowBar> Bars { get; set; } = [];
    public IReadOnlyList<OrderFlowDepthBar> Depth { get; set; }
    public IReadOnlyList<OrderFlowLargeTrade> LargeTrades { get; set; }
    public IReadOnlyList<OrderFlowSessionProfile> Sessions { get; set; }

    /// <summary>Which signal classed large trades. Null when none were computed.</summary>
    public OrderFlowLargeTradeMode? LargeTradeModeUsed { get; set; }

    /// <summary>The volume threshold applied, in contracts. Null when no trades were scanned.</summary>
    public decimal? LargeTradeThreshold { get; set; }

    /// <summary>Trades read before the range filter — includes settlement + boundary trades.</summary>
    public long PrintsRead { get; set; }

    /// <summary>Trades actually aggregated (non-settlement, inside the range).</summary>
    public long PrintsInRange { get; set; }

    /// <summary>Book-depth rows read after the range filter.</summary>
    public long BooksRead { get; set; }

    /// <summary>
    /// Getter-only and starts empty: callers append warnings but can never replace the list.
    /// </summary>
    public List<string> Warnings { get; } = [];
}
