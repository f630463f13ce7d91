/*
 * Declares further broker capability interfaces: resolving a market-data route for an execution
 * symbol, reporting stream faults, symbol search, minute-bar subscriptions by symbol id, finding
 * own exit orders among given order ids, and reading historical trade ticks. The minute-bar stream
 * inherits the fault event, so any minute-bar source also exposes MarketDataStreamFaulted.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.MarketData;

namespace WELVORO.Core.LiveBroker;

public interface ILiveBrokerMarketDataRouteSource
{
    Task<LiveBrokerMarketDataRoute> ResolveMarketDataRouteAsync(
        string executionSymbol,
        CancellationToken cancellationToken = default);
}

public interface ILiveBrokerMarketDataContinuitySource
{
    event EventHandler<LiveBrokerMarketDataFault>? MarketDataStreamFaulted;
}

public interface ILiveBrokerSymbolSearchSource
{
    Task<IReadOnlyList<LiveBrokerSymbolSearchResult>> SearchSymbolsAsync(
        string query,
        string? assetClass = null,
        CancellationToken cancellationToken = default);
}

public interface ILiveBrokerMinuteBarStream : ILiveBrokerMarketDataContinuitySource
{
    event EventHandler<LiveBrokerMinuteBar>? MinuteBarReceived;

    Task SubscribeMinuteBarsAsync(
        IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default);

    Task UnsubscribeMinuteBarsAsync(
        IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default);
}

public interface ILiveBrokerOwnedExitOrderProbe
{
    Task<IReadOnlyCollection<long>> FindOwnExitOrdersAsync(
        long symbolId,
        IReadOnlyList<long> orderIds,
        CancellationToken cancellationToken = default);
}

public interface ILiveBrokerTradeTickHistory
{
    /// <summary>
    /// Returns IAsyncEnumerable, so ticks are consumed with await foreach as they arrive rather
    /// than as one list.
    /// </summary>
    IAsyncEnumerable<TradePrint> GetTradeTicksAsync(
        long symbolId,
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default);
}
