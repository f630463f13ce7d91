/*
 * Reports which protective-order features the TWS client offers, sends protected market and
 * pending entries down one shared submission path, and maps trade-print and quote subscriptions
 * onto per-symbol stream calls. A protected entry packs all its arguments into an OrderContext,
 * whose ExecuteAsync runs inside BrokerSubmissionGuard. The CryptoOnly setting switches off both
 * entry protection and protection amends. Historical tick data is refused outright.
 */
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient
{
    /// <summary>
    /// Crypto-only setups advertise no entry protection; otherwise absolute stop-loss and
    /// take-profit prices are sent with market and pending entries as one bracket.
    /// </summary>
    public EntryProtectionCapabilities EntryProtectionCapabilities => configuration.CryptoOnly
        ? EntryProtectionCapabilities.None
        : new EntryProtectionCapabilities
        {
            MarketAbsolutePrices = true,
            PendingAbsolutePrices = true,
            FillProtectionAcknowledgementMs = 30000
        };

    /// <summary>
    /// Amends follow the same CryptoOnly switch as entry protection, so a crypto-only setup reports
    /// neither capability.
    /// </summary>
    public bool SupportsAmendPositionProtection => !configuration.CryptoOnly;

    public Task<ProtoOAExecutionEvent> PlaceProtectedMarketOrderAsync(
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        BrokerEntryProtection entryProtection,
        string? label = null,
        string? comment = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default) =>
        SubmitProtectedOrderAsync(symbolId, ProtoOAOrderType.Market, side, volume, entryProtection, null, null, label, comment,
            enableExtendedHours, cancellationToken);

    public Task<ProtoOAExecutionEvent> PlaceProtectedPendingOrderAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        BrokerEntryProtection entryProtection,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default)
    {
        // Market entries go through PlaceProtectedMarketOrderAsync; refused here as not sent.
        if (orderType == ProtoOAOrderType.Market)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(
                new ArgumentException("Market orders must use PlaceProtectedMarketOrderAsync.", nameof(orderType)));
        // Every other order type passes through with both prices unchanged, and this method does
        // not check which price each type needs.
        return SubmitProtectedOrderAsync(symbolId, orderType, side, volume, entryProtection, limitPrice, stopPrice, label, comment,
            enableExtendedHours, cancellationToken);
    }

    /// <summary>
    /// The bracket is built and sent by OrderContext.ExecuteAsync inside the submission guard, so
    /// a failure before dispatch is reported as not sent.
    /// </summary>
    private Task<ProtoOAExecutionEvent> SubmitProtectedOrderAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side,
        long volume, BrokerEntryProtection entryProtection, double? limitPrice, double? stopPrice, string? label, string? comment,
        bool? enableExtendedHours, CancellationToken cancellationToken)
    {
        // The context carries every argument, so ExecuteAsync needs nothing from the caller beyond
        // this object.
        var context = new OrderContext
        {
            Client = this,
            Protection = entryProtection,
            CancelToken = cancellationToken,
            SymbolId = symbolId,
            EnableExtendedHours = enableExtendedHours,
            TradeSide = side,
            Volume = volume,
            OrderType = orderType,
            LimitPrice = limitPrice,
            StopPrice = stopPrice,
            Label = label,
            Comment = comment
        };
        // The guard's second argument is false here, while position closes pass true.
        return BrokerSubmissionGuard.RunAsync(context.ExecuteAsync, false);
    }

    /// <summary>
    /// The one symbol goes into a one-element collection for the shared stream-start call.
    /// </summary>
    public Task SubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default) =>
        StartTradePrintStreamAsync([symbolId], cancellationToken);

    /// <summary>
    /// Unsubscribing uses the same collection-based path, again with a single symbol.
    /// </summary>
    public Task UnsubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default) =>
        CancelSubscriptionsAsync([symbolId], cancellationToken);

    public string BackendName => "TWS";

    /// <summary>
    /// The invariant culture keeps the version text the same whatever the machine's locale.
    /// </summary>
    public string BackendVersion => session.ServerVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Each symbol takes one reference on its shared quote stream; the stream opens with the first.
    /// </summary>
    public async Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default)
    {
        // Because of Distinct, a request for [5, 5] takes one reference on symbol 5, not two.
        // includeTimestamp is not read in this method.
        foreach (var symbolId in symbolIds.Distinct())
            await AcquireMarketDataSubscriptionAsync(symbolId, cancellationToken).ConfigureAwait(false);
    }

    public async Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default)
    {
        // Distinct applies here too, so [5, 5] releases symbol 5 once. Subscribe and unsubscribe
        // calls therefore pair up per distinct symbol.
        foreach (var symbolId in symbolIds.Distinct())
            await ReleaseSubscriptionAsync(symbolId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The expression body throws as soon as the method is called, before any enumeration. Callers
    /// therefore get NotSupportedException at the call site rather than on the first MoveNextAsync.
    /// </summary>
    public IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(long symbolId, ProtoOAQuoteType quoteType, long fromTimestamp,
        long toTimestamp, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("IB tick-data historical quotes are not exposed by this client.");
}
