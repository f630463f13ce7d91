/*
 * Defines trade aggressor sides with Unknown as zero, the contract for sources of historical
 * trades and order-book snapshots per symbol, and a registry that resolves a source from a
 * provider id and symbol.
 */
namespace WELVORO.Core.MarketData;

public enum TradeAggressor
{
    Unknown = 0,
    Buy = 1,
    Sell = 2
}

public interface IOrderFlowHistorySource
{
    string ProviderId { get; }

    bool CanServe(string symbol);

    OrderFlowSourceInfo Describe(string symbol);

    IEnumerable<TradePrint> ReadTrades(
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default);

    IEnumerable<DepthSnapshot> ReadBooks(
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        int maxLevels,
        TimeSpan minInterval,
        CancellationToken cancellationToken = default);
}

public interface IOrderFlowHistorySourceRegistry
{
    IOrderFlowHistorySource Resolve(string providerId, string symbol);

    IReadOnlyList<IOrderFlowHistorySource> Sources { get; }
}
