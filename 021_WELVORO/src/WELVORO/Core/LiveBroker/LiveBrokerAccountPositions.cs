/*
 * Defines size caps for broker market data and small capability interfaces a live broker adapter
 * can implement. These cover account values, a resize-protection toggle, daily equity and
 * cash-flow history over a UTC range, per-symbol position reads with a change event, and amending
 * stop-loss or take-profit on an owned position. Each capability is its own interface, so a caller
 * can test for one without depending on the others.
 */
using System.Collections.Generic;
using WELVORO.Core.Futures;
using System.Runtime.CompilerServices;

namespace WELVORO.Core.LiveBroker;

public static class LiveBrokerMarketDataLimits
{
    public const int MaximumDepthLevels = 100;
    public const int MaximumOrdersPerLevel = 1000;
    public const int MaximumTradePrintsPerEvent = 200;
    public const int MaximumFuturesContracts = 500;
}

public interface ILiveBrokerAccountValuesSource
{
    Task<LiveBrokerAccountValues> GetAccountValuesAsync(CancellationToken cancellationToken = default);
}

public interface ILiveBrokerProtectionResizePolicy
{
    Task SetResizeProtectionAfterOutsideTradeAsync(
        bool enabled,
        CancellationToken cancellationToken = default);
}

public interface ILiveBrokerEquityHistorySource
{
    Task<IReadOnlyList<LiveBrokerEquityPoint>> GetDailyEquityAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LiveBrokerAccountCashFlow>> GetAccountCashFlowsAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default);
}

public interface ILiveBrokerAccountPositions
{
    bool PushesAccountPositions { get; }

    Task<LiveBrokerAccountPosition> ReadAccountPositionAsync(
        long symbolId,
        CancellationToken cancellationToken = default);

    event EventHandler<LiveBrokerAccountPosition>? AccountPositionChanged;
}

public interface ILiveBrokerOwnedProtectionAmend<TExecutionEvent>
{
    /// <summary>
    /// cancellationToken sits before holderVolume and entries, so a caller supplying either of
    /// those must pass them by name or also pass a token positionally.
    /// </summary>
    Task<TExecutionEvent> AmendOwnedPositionProtectionAsync(
        long positionId,
        IReadOnlyList<long> entryOrderIds,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default,
        long? holderVolume = null,
        IReadOnlyList<LiveBrokerOwnedEntry>? entries = null);
}
