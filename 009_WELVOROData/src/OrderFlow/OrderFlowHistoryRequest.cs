using System;
using WELVORO.Core.Models;

namespace WELVORO.Data.OrderFlow;

/// <summary>
/// Parameters for one on-demand historical order-flow pass.
/// </summary>
public sealed record OrderFlowHistoryRequest
{
    public required string Symbol { get; init; }
    /// <summary>Inclusive; for time bars, the Start of the time bar containing this instant. Utc.</summary>
    public required DateTime FromUtc { get; init; }
    /// <summary>Exclusive; for time bars, the Start of the time bar containing this instant. Utc.</summary>
    public required DateTime ToUtc { get; init; }

    /// <summary>
    /// Required, so an object initializer that omits it does not compile; the same holds for
    /// Symbol, FromUtc and ToUtc.
    /// </summary>
    public required IOrderFlowSessionCalendar Calendar { get; init; }

    /// <summary>
    /// When not set, this is the enum's zero-valued member, as are DeltaType, LargeTradeMode and
    /// VwapReset.
    /// </summary>
    public OrderFlowBarType BarType { get; init; }
    /// <summary>Time bars only.</summary>
    public Timeframe Timeframe { get; init; } = Timeframe.Minute;

    /// <summary>Utc open of the time bar containing the supplied instant.</summary>
    public Func<DateTime, DateTime>? BarOpenUtc { get; init; }
    /// <summary>Exclusive Utc end of the time bar containing the supplied instant; pair of <see cref="BarOpenUtc"/>.</summary>
    public Func<DateTime, DateTime>? BarEndUtc { get; init; }

    /// <summary>Ticks per footprint price level.</summary>
    public int TicksPerLevel { get; init; } = 1;

    /// <summary>
    /// Defaults to zero when not set, as does LargeTradeMin.
    /// </summary>
    public decimal SizeFilter { get; init; }

    public OrderFlowDeltaType DeltaType { get; init; }

    /// <summary>Which output parts to compute/return.</summary>
    public OrderFlowHistoryParts Include { get; init; } = OrderFlowHistoryParts.Bars;

    public int DepthLevels { get; init; } = 20;
    public decimal LargeTradeMin { get; init; }
    public OrderFlowLargeTradeMode LargeTradeMode { get; init; }
    /// <summary>
    /// Defaults to twice ReversalDelta (4000 vs 2000); setting one does not adjust the other.
    /// </summary>
    public decimal TrendDelta { get; init; } = 4000m;
    public decimal ReversalDelta { get; init; } = 2000m;

    public OrderFlowVwapReset VwapReset { get; init; }

    public decimal? TickSize { get; init; }

    public int MaxBars { get; init; } = 20000;
    public long MaxPrints { get; init; } = 2_000_000;
    public long MaxWarmupPrints { get; init; } = 50_000_000;
}
