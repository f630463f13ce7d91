/*
 * Holds the settings for one live market-depth session as an immutable record, with init-only
 * extras set through object initializers; the two dispatch properties just return the constructor
 * callbacks.
 */
using WELVORO.Core.MarketData;

namespace WELVORO.Api.Services;

public sealed record LiveMarketDepthBinding(
    string Provider,
    object LicenseKey,
    string Symbol,
    long AccountNumber,
    object ConnectorOptions,
    string IbConnectorPassword,
    Func<DateTime, DateTime> EntryTimeResolver,
    Func<DateTime, DateOnly> EntryDateResolver,
    decimal? PointValue,
    bool Required,
    bool IsShort,
    bool IncludeAdditionalSymbols,
    Action<IReadOnlyList<TradePrint>> OnShadowTradePrints,
    Action<DepthSnapshot> OnExecutionProviderDepthSnapshot)
{
    // What the depth service (LiveMarketDepthService) reads of a session's binding; the dispatch
    // callbacks are the shadow trade-print and execution-provider depth callbacks above.
    public string SessionId { get; init; } = "";
    /// <summary>
    /// Stays 0 unless an initializer sets it.
    /// </summary>
    public long SymbolId { get; init; }
    public WELVORO.Core.LiveBroker.ILiveBrokerClient? Client { get; init; }
    public bool AlgorithmConsumesDepth { get; init; }
    public bool AlgorithmConsumesTrades { get; init; }
    public string? Timeframe { get; init; }
    /// <summary>
    /// Null unless an initializer supplies it.
    /// </summary>
    public decimal? TickSize { get; init; }
    public bool SyntheticTradePrints { get; init; }
    /// <summary>
    /// Recomputed on each read, so a with-expression that replaces OnExecutionProviderDepthSnapshot
    /// also changes what this returns.
    /// </summary>
    public Action<DepthSnapshot>? DispatchDepth => OnExecutionProviderDepthSnapshot;
    public Action<IReadOnlyList<TradePrint>>? DispatchTrades => OnShadowTradePrints;
}
