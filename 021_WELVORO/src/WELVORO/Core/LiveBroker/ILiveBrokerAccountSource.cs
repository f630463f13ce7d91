using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Core.LiveBroker;

/// <summary>One raw realized-PnL movement pushed by an in-process broker adapter.</summary>
public sealed record LiveBrokerAccountMovement(
    /// <summary>CTrader deal id. This is the live corpus [WelvoroOperation] adapter key for realized PnL.</summary>
    long DealId,
    /// <summary>Trade close-cash delta as integer money units.</summary>
    long BaseMoney,
    /// <summary>Commission applied by the broker for this movement, when known.</summary>
    long? Commission = null,
    /// <summary>Swap applied by the broker for this movement, when known.</summary>
    long? SwapCash = null,
    /// <summary>Digits of <paramref name="BaseMoney"/>, <paramref name="Commission"/>, and <paramref name="SwapCash"/>.</summary>
    int? MoneyDigits = null);

/// <summary>
/// One unrealized-PnL snapshot attached to a still-open position. The values are
/// direction-adjusted: positive is floating profit, negative is floating loss.
/// </summary>
public sealed record LiveBrokerPositionUnrealizedPnl(
    long PositionId,
    decimal NetUnrealizedPnl,
    decimal? GrossUnrealizedPnl = null,
    decimal? MarketPrice = null,
    System.DateTime? ObservedAtUtc = null);

/// <summary>
/// Optional ownership port for brokers that report execution deals but lose realized close-cash,
/// such as CTrader. Adapters that already carry realized PnL in their deal or position value do
/// not need to implement this interface.
/// </summary>
public interface ILiveBrokerAccountSource
{
    /// <summary>Returns broker AccountBalance movements keyed by <see cref="LiveBrokerAccountMovement.DealId"/>.</summary>
    Task<IReadOnlyList<LiveBrokerAccountMovement>> GetAccountMovementsAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Optional read port for broker adapters that maintain per-position unrealized-PnL observations.
/// Implementations must not fetch or start new upstream subscriptions while handling this call.
/// </summary>
public interface ILiveBrokerPositionUnrealizedPnlSource
{
    /// <summary>
    /// Returns the latest available unrealized-PnL observation for each broker position id
    /// this adapter currently knows. Positions with no pushed observation may be omitted.
    /// </summary>
    Task<IReadOnlyDictionary<long, LiveBrokerPositionUnrealizedPnl>>
        GetPositionUnrealizedPnlAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// True for adapters that push position-unrealized-PnL observations and can ask the host
    /// to mirror open-position provenance into broker-owned subscriptions.
    /// </summary>
    bool PushesPositionUnrealizedPnl => false;

    /// <summary>
    /// Raised on the broker adapter's worker/event thread whenever one open position receives a
    /// direction-adjusted unrealized-PnL observation. Handlers must marshal onto their own context.
    /// </summary>
    event System.EventHandler<LiveBrokerPositionUnrealizedPnl>? PositionUnrealizedPnlChanged
    {
        // The default add accessor drops the handler. Subscribing to an adapter that does not
        // supply its own event never fails, but the handler is never called and no reference to
        // the subscriber is kept. Check PushesPositionUnrealizedPnl before relying on pushed
        // updates, and fall back to polling GetPositionUnrealizedPnlAsync when it is false.
        add { }
        // Removal is likewise a no-op, so unsubscribing is harmless even for a handler that was
        // never stored. Adapters that push must declare their own event with both accessors.
        // Otherwise these defaults apply when the event is used through an
        // ILiveBrokerPositionUnrealizedPnlSource reference.
        remove { }
    }

    /// <summary>
    /// Mirrors the live engine's exact open-position ids into the adapter's broker-subscription
    /// set. Implementations must deduplicate by position id and must not remove persisted master
    /// positions from that set. Adapters that do not push can rely on the default no-op.
    /// </summary>
    Task SyncPositionUnrealizedPnlSubscriptionsAsync(
        IReadOnlyCollection<long> openPositionIds,
        CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
