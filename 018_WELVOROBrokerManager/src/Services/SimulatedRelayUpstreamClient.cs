/*
 * Adapts a simulated trading venue to the relay upstream client contract and to the live-broker
 * depth, market-by-order and trade-print stream contracts, so code written for a broker connection
 * can run against the simulation. Most members forward their arguments straight to the venue and
 * return its task or result unchanged. The constructor attaches handlers to six venue events that
 * re-raise each event from this adapter. Dispose detaches the same six handlers and then disposes
 * the venue it was given. Deal history paging is the one member with its own logic: it
 * over-fetches by one deal to tell whether more deals exist.
 */
using System.Collections;
using System.Globalization;
using WELVORO.CTrader.Api;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Simulation;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Besides forwarding calls, the class answers capability queries itself, because it implements the
/// order-flow stream interfaces even when the venue cannot feed them.
/// </summary>
public sealed class SimulatedRelayUpstreamClient :
    IRelayUpstreamClient,
    IDisposable,
    IRelayCashFlowHistorySource,
    IRelayDealHistoryPageSource,
    ILiveBrokerDepthStream,
    ILiveBrokerMarketByOrderStream,
    ILiveBrokerTradePrintStream,
    ILiveBrokerCapabilityGate
{
    /// <summary>
    /// The venue that receives every forwarded call and raises every forwarded event; it is set
    /// once in the constructor and disposed in Dispose.
    /// </summary>
    private readonly SimulatedTradingVenue venue;

    /// <summary>
    /// Handlers are attached at construction, so venue events raised before any outside subscriber
    /// attaches are simply dropped by the null-conditional invokes below.
    /// </summary>
    public SimulatedRelayUpstreamClient(SimulatedTradingVenue venue)
    {
        this.venue = venue;
        venue.SpotEventReceived += OnSpotEventReceived;
        venue.ExecutionEventReceived += OnExecutionEventReceived;
        venue.OrderErrorEventReceived += OnOrderErrorEventReceived;
        venue.DepthUpdated += OnDepthUpdated;
        venue.MarketByOrderUpdated += OnMarketByOrderUpdated;
        venue.TradePrintsReceived += OnTradePrintsReceived;
    }

    /// <summary>
    /// These three order-flow events are raised only from the matching venue events, never by the
    /// adapter on its own.
    /// </summary>
    public event EventHandler<DepthSnapshot>? DepthUpdated;
    public event EventHandler<MarketByOrderSnapshot>? MarketByOrderUpdated;
    public event EventHandler<TradePrintBatch>? TradePrintsReceived;

    /// <summary>
    /// Answers from the venue's flag for the three order-flow stream interfaces and from the
    /// runtime type for everything else, e.g. typeof(IDisposable) gives true, while
    /// typeof(ILiveBrokerDepthStream) gives false whenever the venue reports
    /// SupportsOrderFlowStreams as false.
    /// </summary>
    public bool SupportsCapability(Type capabilityInterface)
    {
        ArgumentNullException.ThrowIfNull(capabilityInterface);
        if (capabilityInterface == typeof(ILiveBrokerDepthStream)
            || capabilityInterface == typeof(ILiveBrokerMarketByOrderStream)
            || capabilityInterface == typeof(ILiveBrokerTradePrintStream))
        {
            // The type check alone would always say yes for these interfaces, since the class
            // implements them; deferring to the venue stops callers from subscribing to streams
            // that would never fire.
            return venue.SupportsOrderFlowStreams;
        }

        // Covers every interface in the class declaration and rejects unrelated types without
        // throwing.
        return capabilityInterface.IsInstanceOfType(this);
    }

    public Task SubscribeDepthAsync(long symbolId, int maxLevels, CancellationToken cancellationToken = default)
        => venue.SubscribeDepthAsync(symbolId, maxLevels, cancellationToken);

    public Task UnsubscribeDepthAsync(long symbolId, CancellationToken cancellationToken = default)
        => venue.UnsubscribeDepthAsync(symbolId, cancellationToken);

    public DepthSnapshot? GetDepthSnapshot(long symbolId)
        => venue.GetDepthSnapshot(symbolId);

    public Task SubscribeMarketByOrderAsync(
        long symbolId,
        int maxLevels,
        int maxOrdersPerLevel,
        CancellationToken cancellationToken = default)
        => venue.SubscribeMarketByOrderAsync(symbolId, maxLevels, maxOrdersPerLevel, cancellationToken);

    public Task UnsubscribeMarketByOrderAsync(long symbolId, CancellationToken cancellationToken = default)
        => venue.UnsubscribeMarketByOrderAsync(symbolId, cancellationToken);

    public Task SubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default)
        => venue.SubscribeTradePrintsAsync(symbolId, cancellationToken);

    public Task UnsubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default)
        => venue.UnsubscribeTradePrintsAsync(symbolId, cancellationToken);

    public bool IsConnected => venue.IsConnected;

    public long AccountId => venue.AccountId;

    /// <summary>
    /// Uses the invariant culture so the text form of the account number does not depend on the
    /// thread's current culture.
    /// </summary>
    public string AccountIdentifier => venue.AccountId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reports the fixed simulation capability set whatever the venue is configured to do.
    /// </summary>
    public EntryProtectionCapabilities EntryProtectionCapabilities => EntryProtectionCapabilities.Simulation;

    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived;
    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived;
    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived;

    public Task ConnectAsync(CancellationToken cancellationToken = default)
        => venue.ConnectAsync(cancellationToken);

    /// <summary>
    /// Market data shares the venue's single connection, so this calls the same connect as
    /// ConnectAsync.
    /// </summary>
    public Task ConnectMarketDataAsync(CancellationToken cancellationToken = default)
        => venue.ConnectAsync(cancellationToken);

    /// <summary>
    /// Reconnecting is the same venue connect call; no disconnect happens first.
    /// </summary>
    public Task ReconnectAsync(CancellationToken cancellationToken = default)
        => venue.ConnectAsync(cancellationToken);

    public Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default)
        => venue.GetSymbolIdAsync(symbolName, cancellationToken);

    public Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default)
        => venue.GetSymbolNameAsync(symbolId, cancellationToken);

    public Task<ProtoOASymbol?> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken = default)
        => venue.GetSymbolDetailsAsync(symbolId, cancellationToken);

    public Task<LiveBrokerQuantityContract?> GetQuantityContractAsync(long symbolId, CancellationToken cancellationToken = default)
        => venue.GetQuantityContractAsync(symbolId, cancellationToken);

    public Task<LiveBrokerPriceContract?> GetPriceContractAsync(long symbolId, CancellationToken cancellationToken = default)
        => venue.GetPriceContractAsync(symbolId, cancellationToken);

    /// <summary>
    /// The default limit of 250 is passed through unchanged, and the venue decides how it trims
    /// results.
    /// </summary>
    public Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default)
        => venue.GetOrderHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);

    public Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default)
        => venue.GetRecentDealHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);

    public Task<IReadOnlyList<ProtoOADepositWithdraw>> GetCashFlowHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default)
        => venue.GetCashFlowHistoryAsync(fromTimestamp, toTimestamp, cancellationToken);

    /// <summary>
    /// The page has no cursor argument, so repeated calls with the same time range and size return
    /// the same deals.
    /// </summary>
    public async Task<CTraderDealHistoryPage> GetDealHistoryPageAsync(
        long fromTimestamp,
        long toTimestamp,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        // Accepts page sizes from 1 to 1000 inclusive; zero, negative or larger values throw
        // before the venue is queried.
        if (pageSize <= 0 || pageSize > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize));
        }

        // Requests one deal beyond the page size so the extra deal signals that more remain;
        // checked arithmetic cannot overflow here because pageSize is at most 1000.
        var deals = await venue.GetRecentDealHistoryAsync(fromTimestamp, toTimestamp, checked(pageSize + 1), cancellationToken)
            .ConfigureAwait(false);

        // With pageSize 50, a result of 51 deals gives hasMore true and a page of the first 50; a
        // result of 30 gives hasMore false and all 30.
        var hasMore = deals.Count > pageSize;
        // The extra probe deal is never returned to the caller.
        return new CTraderDealHistoryPage(deals.Take(pageSize).ToList(), hasMore);
    }

    public Task SubscribeSpotsAsync(
        IEnumerable<long> symbolIds,
        bool includeTimestamp = true,
        CancellationToken cancellationToken = default)
        => venue.SubscribeSpotsAsync(symbolIds, includeTimestamp, cancellationToken);

    public Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default)
        => venue.UnsubscribeSpotsAsync(symbolIds, cancellationToken);

    public Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default)
        => venue.ReconcileAsync(cancellationToken);

    public Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default)
        => venue.GetTraderAsync(cancellationToken);

    public Task<string> GetAccountCurrencyAsync(CancellationToken cancellationToken = default)
        => venue.GetAccountCurrencyAsync(cancellationToken);

    public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default)
        => venue.PlaceMarketOrderAsync(symbolId, side, volume, label, comment, entryProtection, enableExtendedHours, cancellationToken);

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
        CancellationToken cancellationToken = default)
        => venue.PlacePendingOrderAsync(symbolId, orderType, side, volume, limitPrice, stopPrice, label, comment, entryProtection, enableExtendedHours, cancellationToken);

    public Task<ProtoOAExecutionEvent> ClosePositionAsync(
        long positionId,
        long? volume = null,
        CancellationToken cancellationToken = default)
        => venue.ClosePositionAsync(positionId, volume, cancellationToken);

    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
        long positionId,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default)
        => venue.AmendPositionProtectionAsync(positionId, stopLoss, takeProfit, clearStopLoss, clearTakeProfit, cancellationToken);

    public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(
        long orderId,
        double? limitPrice = null,
        double? stopPrice = null,
        CancellationToken cancellationToken = default)
        => venue.AmendPendingOrderAsync(orderId, limitPrice, stopPrice, cancellationToken);

    public Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken cancellationToken = default)
        => venue.CancelOrderAsync(orderId, cancellationToken);

    /// <summary>
    /// Simulation-only operation that clears venue state through the same forwarding path as the
    /// trading calls.
    /// </summary>
    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default)
        => venue.ResetSimulationStateAsync(cancellationToken);

    /// <summary>
    /// The venue's async stream is returned as is, so enumeration and cancellation behave exactly
    /// as the venue implements them.
    /// </summary>
    public IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default)
        => venue.GetTrendbarsAsync(symbolId, period, fromTimestamp, toTimestamp, cancellationToken);

    /// <summary>
    /// Each item pairs a timestamp with a price as raw long values, exactly as the venue yields
    /// them.
    /// </summary>
    public IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(
        long symbolId,
        ProtoOAQuoteType quoteType,
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default)
        => venue.GetTickDataAsync(symbolId, quoteType, fromTimestamp, toTimestamp, cancellationToken);

    /// <summary>
    /// Each handler re-raises with the adapter as sender, so subscribers see this object rather
    /// than the venue; with no subscribers the null-conditional invoke does nothing.
    /// </summary>
    private void OnSpotEventReceived(object? sender, ProtoOASpotEvent e)
        => SpotEventReceived?.Invoke(this, e);

    private void OnExecutionEventReceived(object? sender, ProtoOAExecutionEvent e)
        => ExecutionEventReceived?.Invoke(this, e);

    private void OnOrderErrorEventReceived(object? sender, ProtoOAOrderErrorEvent e)
        => OrderErrorEventReceived?.Invoke(this, e);

    private void OnDepthUpdated(object? sender, DepthSnapshot e)
        => DepthUpdated?.Invoke(this, e);

    private void OnMarketByOrderUpdated(object? sender, MarketByOrderSnapshot e)
        => MarketByOrderUpdated?.Invoke(this, e);

    private void OnTradePrintsReceived(object? sender, TradePrintBatch e)
        => TradePrintsReceived?.Invoke(this, e);

    /// <summary>
    /// Handlers are removed before the venue is disposed, so events the venue raises while shutting
    /// down no longer reach this adapter's subscribers.
    /// </summary>
    public void Dispose()
    {
        venue.SpotEventReceived -= OnSpotEventReceived;
        venue.ExecutionEventReceived -= OnExecutionEventReceived;
        venue.OrderErrorEventReceived -= OnOrderErrorEventReceived;
        venue.DepthUpdated -= OnDepthUpdated;
        venue.MarketByOrderUpdated -= OnMarketByOrderUpdated;
        venue.TradePrintsReceived -= OnTradePrintsReceived;
        // Disposing the adapter also disposes the venue passed to the constructor, so the venue
        // should not be used elsewhere after this call.
        venue.Dispose();
    }
}
