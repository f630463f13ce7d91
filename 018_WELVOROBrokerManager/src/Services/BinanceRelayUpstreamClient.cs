/*
 * Adapts a BinanceClient to the relay's upstream-client interface and its live-broker capability
 * interfaces by forwarding almost every property, event and call straight to the wrapped client.
 * All connection state, subscriptions and caches therefore live in that one inner instance. Some
 * members map to differently named inner methods, the margin query throws instead of forwarding,
 * and entry-protection capabilities are fixed here rather than read from the inner client. The
 * wrapper adds no connection or argument checks of its own, so any required call order comes from
 * the inner client, and disposing the wrapper disposes the inner client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Alpaca;
using WELVORO.Binance;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Public cTrader-compatible relay facade over the native BinanceClient.
/// </summary>
public sealed class BinanceRelayUpstreamClient :
    IRelayUpstreamClient,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerDepthStream,
    ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceOrders,
    ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource,
    ILiveBrokerAccountValuesSource
{
    /// <summary>
    /// The single wrapped client and the only state this class holds, so two wrappers built over
    /// one client would share its connection, subscriptions and disposal.
    /// </summary>
    private readonly BinanceClient inner;

    /// <summary>
    /// Takes the client as given, without a null check; the wrapper does not create it but takes
    /// over its disposal through Dispose.
    /// </summary>
    public BinanceRelayUpstreamClient(BinanceClient client)
    {
        this.inner = client;
    }

    /// <summary>
    /// Read through on every access rather than cached, so it reflects the inner client's
    /// connection state at the moment of the call.
    /// </summary>
    public bool IsConnected =>
        this.inner.IsConnected;

    public long AccountId =>
        this.inner.AccountId;

    public string AccountIdentifier =>
        this.inner.AccountIdentifier;

    /// <summary>
    /// The accessors attach handlers directly to the inner client's event, so this class keeps no
    /// handler list. A handler must be removed with the same delegate instance it was added with,
    /// and raised events reach subscribers without passing through this class.
    /// </summary>
    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived
    {
        add => this.inner.SpotEventReceived += value;
        remove => this.inner.SpotEventReceived -= value;
    }

    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived
    {
        add => this.inner.ExecutionEventReceived += value;
        remove => this.inner.ExecutionEventReceived -= value;
    }

    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived
    {
        add => this.inner.OrderErrorEventReceived += value;
        remove => this.inner.OrderErrorEventReceived -= value;
    }

    /// <summary>
    /// Uses the same pass-through accessors, serving the minute-bar stream and market-data
    /// continuity interfaces from the inner client's own events.
    /// </summary>
    public event EventHandler<LiveBrokerMinuteBar>? MinuteBarReceived
    {
        add => this.inner.MinuteBarReceived += value;
        remove => this.inner.MinuteBarReceived -= value;
    }

    public event EventHandler<LiveBrokerMarketDataFault>? MarketDataStreamFaulted
    {
        add => this.inner.MarketDataStreamFaulted += value;
        remove => this.inner.MarketDataStreamFaulted -= value;
    }

    /// <summary>
    /// Depth and trade-print events are forwarded the same way, backing the depth and trade-print
    /// stream interfaces.
    /// </summary>
    public event EventHandler<DepthSnapshot>? DepthUpdated
    {
        add => this.inner.DepthUpdated += value;
        remove => this.inner.DepthUpdated -= value;
    }

    public event EventHandler<TradePrintBatch>? TradePrintsReceived
    {
        add => this.inner.TradePrintsReceived += value;
        remove => this.inner.TradePrintsReceived -= value;
    }

    public Task ConnectAsync(CancellationToken cancellationToken = default) =>
        this.inner.ConnectAsync(cancellationToken);

    public Task ConnectMarketDataAsync(CancellationToken cancellationToken = default) =>
        this.inner.ConnectMarketDataAsync(cancellationToken);

    public Task ReconnectAsync(CancellationToken cancellationToken = default) =>
        this.inner.ReconnectAsync(cancellationToken);

    public Task<long?> GetSymbolIdAsync(
        string symbolName,
        CancellationToken cancellationToken = default) =>
        this.inner.GetSymbolIdAsync(symbolName, cancellationToken);

    /// <summary>
    /// Maps to the inner GetExchangeSymbolIdsAsync; the result is keyed by symbol name, with the
    /// numeric symbol id as the value.
    /// </summary>
    public Task<IReadOnlyDictionary<string, long>> LoadSymbolsAsync(
        CancellationToken cancellationToken = default) =>
        this.inner.GetExchangeSymbolIdsAsync(cancellationToken);

    /// <summary>
    /// Forwards to the differently named inner ResolveSymbolNameAsync, so id-to-name lookup and its
    /// failure behaviour belong to the inner client.
    /// </summary>
    public Task<string> GetSymbolNameAsync(
        long symbolId,
        CancellationToken cancellationToken = default) =>
        this.inner.ResolveSymbolNameAsync(symbolId, cancellationToken);

    /// <summary>
    /// Maps to the inner GetSymbolByIdAsync, which returns the cTrader-shaped symbol record.
    /// </summary>
    public Task<ProtoOASymbol> GetSymbolDetailsAsync(
        long symbolId,
        CancellationToken cancellationToken = default) =>
        this.inner.GetSymbolByIdAsync(symbolId, cancellationToken);

    public Task<LiveBrokerQuantityContract> GetQuantityContractAsync(
        long symbolId,
        CancellationToken cancellationToken = default) =>
        this.inner.GetQuantityContractAsync(symbolId, cancellationToken);

    public Task<LiveBrokerPriceContract> GetPriceContractAsync(
        long symbolId,
        CancellationToken cancellationToken = default) =>
        this.inner.GetPriceContractAsync(symbolId, cancellationToken);

    /// <summary>
    /// This member is expression-bodied and not async, so the NotSupportedException is thrown
    /// synchronously at the call, before any Task exists. Callers must therefore catch it around
    /// the call itself rather than on the awaited task. The symbol and volume arguments are
    /// ignored.
    /// </summary>
    public Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(
        long symbolId,
        IReadOnlyCollection<long> volumes,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Binance never publishes pre-trade broker margin.");

    /// <summary>
    /// Passes toTimestamp before fromTimestamp and moves limit after the cancellation token, which
    /// is the argument order this call gives the inner GetOrderHistoryAsync. The default limit is
    /// 250 rows.
    /// </summary>
    public Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default) =>
        this.inner.GetOrderHistoryAsync(toTimestamp, fromTimestamp, cancellationToken, limit);

    /// <summary>
    /// Maps to the inner GetRecentDealsAsync with the same argument order as the order-history call
    /// above: end timestamp first, limit last.
    /// </summary>
    public Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default) =>
        this.inner.GetRecentDealsAsync(toTimestamp, fromTimestamp, cancellationToken, limit);

    /// <summary>
    /// includeTimestamp defaults to true and is forwarded unchanged, together with the id sequence.
    /// </summary>
    public Task SubscribeSpotsAsync(
        IEnumerable<long> symbolIds,
        bool includeTimestamp = true,
        CancellationToken cancellationToken = default) =>
        this.inner.SubscribeSpotsAsync(symbolIds, includeTimestamp, cancellationToken);

    public Task UnsubscribeSpotsAsync(
        IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default) =>
        this.inner.UnsubscribeSpotsAsync(symbolIds, cancellationToken);

    public Task SubscribeMinuteBarsAsync(
        IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default) =>
        this.inner.SubscribeMinuteBarsAsync(symbolIds, cancellationToken);

    public Task UnsubscribeMinuteBarsAsync(
        IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default) =>
        this.inner.UnsubscribeMinuteBarsAsync(symbolIds, cancellationToken);

    /// <summary>
    /// maxLevels is passed through without any range check here.
    /// </summary>
    public Task SubscribeDepthAsync(
        long symbolId,
        int maxLevels,
        CancellationToken cancellationToken = default) =>
        this.inner.SubscribeDepthAsync(symbolId, maxLevels, cancellationToken);

    public Task UnsubscribeDepthAsync(
        long symbolId,
        CancellationToken cancellationToken = default) =>
        this.inner.UnsubscribeDepthAsync(symbolId, cancellationToken);

    /// <summary>
    /// Synchronous read of the inner client's current depth book for the symbol; the nullable
    /// result is returned exactly as the inner client gives it.
    /// </summary>
    public DepthSnapshot? GetDepthSnapshot(long symbolId) =>
        this.inner.GetDepthSnapshot(symbolId);

    public Task SubscribeTradePrintsAsync(
        long symbolId,
        CancellationToken cancellationToken = default) =>
        this.inner.SubscribeTradePrintsAsync(symbolId, cancellationToken);

    public Task UnsubscribeTradePrintsAsync(
        long symbolId,
        CancellationToken cancellationToken = default) =>
        this.inner.UnsubscribeTradePrintsAsync(symbolId, cancellationToken);

    public Task<ProtoOAReconcileRes> ReconcileAsync(
        CancellationToken cancellationToken = default) =>
        this.inner.ReconcileAsync(cancellationToken);

    /// <summary>
    /// Maps to the inner GetAccountInfoAsync, which supplies the cTrader-shaped trader record.
    /// </summary>
    public Task<ProtoOATrader> GetTraderAsync(
        CancellationToken cancellationToken = default) =>
        this.inner.GetAccountInfoAsync(cancellationToken);

    public Task<string> GetAccountCurrencyAsync(
        CancellationToken cancellationToken = default) =>
        this.inner.GetAccountCurrencyAsync(cancellationToken);

    public Task<LiveBrokerAccountValues> GetAccountValuesAsync(
        CancellationToken cancellationToken = default) =>
        this.inner.GetAccountValuesAsync(cancellationToken);

    /// <summary>
    /// Every optional argument, including entryProtection and enableExtendedHours, is forwarded
    /// untouched even though EntryProtectionCapabilities below reports None. How the inner client
    /// treats these arguments is decided there.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default) =>
        this.inner.PlaceMarketOrderAsync(
            symbolId,
            side,
            volume,
            label,
            comment,
            entryProtection,
            enableExtendedHours,
            cancellationToken);

    public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default) =>
        this.inner.PlacePendingOrderAsync(
            symbolId,
            orderType,
            side,
            volume,
            limitPrice,
            stopPrice,
            label,
            comment,
            entryProtection,
            enableExtendedHours,
            cancellationToken);

    /// <summary>
    /// timeInForce is passed through without being checked against SupportedTimeInForce; callers
    /// can consult that list before placing the order.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceOrderWithTimeInForceAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        string timeInForce,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        CancellationToken cancellationToken = default) =>
        this.inner.PlaceOrderWithTimeInForceAsync(
            symbolId,
            orderType,
            side,
            volume,
            timeInForce,
            limitPrice,
            stopPrice,
            label,
            comment,
            cancellationToken);

    /// <summary>
    /// A null volume is forwarded as null, leaving its meaning to the inner ClosePositionAsync.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ClosePositionAsync(
        long positionId,
        long? volume = null,
        CancellationToken cancellationToken = default) =>
        this.inner.ClosePositionAsync(positionId, volume, cancellationToken);

    /// <summary>
    /// Fixed at None rather than read from the inner client, so callers that gate on this value see
    /// no entry-protection support from this wrapper.
    /// </summary>
    public EntryProtectionCapabilities EntryProtectionCapabilities =>
        EntryProtectionCapabilities.None;

    /// <summary>
    /// Read through on every access, so the list is whatever the inner client currently exposes.
    /// </summary>
    public IReadOnlyList<string> SupportedTimeInForce =>
        this.inner.SupportedTimeInForce;

    /// <summary>
    /// The clear flags are forwarded alongside the new levels, leaving it to the inner client to
    /// reconcile, for example, clearStopLoss true with a non-null stopLoss.
    /// </summary>
    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
        long positionId,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default) =>
        this.inner.AmendPositionProtectionAsync(
            positionId,
            stopLoss,
            takeProfit,
            clearStopLoss,
            clearTakeProfit,
            cancellationToken);

    public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(
        long orderId,
        double? limitPrice = null,
        double? stopPrice = null,
        CancellationToken cancellationToken = default) =>
        this.inner.AmendPendingOrderAsync(orderId, limitPrice, stopPrice, cancellationToken);

    public Task<ProtoOAExecutionEvent> CancelOrderAsync(
        long orderId,
        CancellationToken cancellationToken = default) =>
        this.inner.CancelOrderAsync(orderId, cancellationToken);

    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default) =>
        this.inner.ResetSimulationStateAsync(cancellationToken);

    /// <summary>
    /// The inner async stream is returned as-is, with no buffering, filtering or added cancellation
    /// handling.
    /// </summary>
    public IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default) =>
        this.inner.GetTrendbarsAsync(symbolId, period, fromTimestamp, toTimestamp, cancellationToken);

    /// <summary>
    /// Ticks come back as pairs of long timestamp and long price, exactly as the inner client
    /// yields them.
    /// </summary>
    public IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(
        long symbolId,
        ProtoOAQuoteType quoteType,
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default) =>
        this.inner.GetTickDataAsync(symbolId, quoteType, fromTimestamp, toTimestamp, cancellationToken);

    /// <summary>
    /// NotNullWhen(true) tells the compiler that adjustment is non-null whenever the inner lookup
    /// for that deal id returns true.
    /// </summary>
    public bool TryGetExecutionInventoryAdjustment(
        long dealId,
        [NotNullWhen(true)] out LiveBrokerExecutionInventoryAdjustment? adjustment) =>
        this.inner.TryGetExecutionInventoryAdjustment(dealId, out adjustment);

    /// <summary>
    /// Disposes the wrapped client and has no guard of its own, so each call to this method reaches
    /// the inner Dispose.
    /// </summary>
    public void Dispose() =>
        this.inner.Dispose();
}
