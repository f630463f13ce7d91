/*
 * Turns a broker-specific client into the broker-neutral live interface by forwarding its calls
 * and relaying its events. The constructor attaches private handlers to the client's three core
 * events, and to its fault, position and unrealized-PnL events when the client implements the
 * matching interfaces. Each handler re-raises the event on the adapter's own backing delegates,
 * which the public events' add and remove accessors manage. Order placement splits on whether
 * entry protection is requested: without it the plain client method runs; with it the protection
 * is validated and routed to the protected-orders capability. A sealed derived adapter adds
 * time-in-force orders, and the factory constructor only stores its optional settings.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.InteractiveBrokers;

namespace WELVORO.Api.Services;

/// <summary>
/// The adapter's construction, events and the broker-neutral calls it forwards to the wrapped
/// Interactive Brokers client. Optional capabilities are looked up on the client at each call:
/// mutating calls it lacks throw NotSupportedException, queries and toggles answer empty or do
/// nothing.
/// </summary>
public partial class InteractiveBrokersLiveBrokerClient
{
    /// <summary>
    /// A null client throws before any handler is attached, so a failed construction leaves nothing
    /// subscribed. The ownsClient flag is only stored here. Which optional events can ever fire
    /// depends on the client's runtime type at this moment.
    /// </summary>
    public InteractiveBrokersLiveBrokerClient(IInteractiveBrokersClient client, bool ownsClient = true)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _ownsClient = ownsClient;
        // These subscriptions make the wrapped client hold delegates that reference this adapter,
        // and the constructor never detaches them.
        _client.SpotEventReceived += OnSpotEventReceived;
        _client.ExecutionEventReceived += OnExecutionEventReceived;
        _client.OrderErrorEventReceived += OnOrderErrorEventReceived;
        // Pattern matching on the client decides once, at construction, whether fault events can
        // reach the adapter's subscribers; a client without the interface leaves
        // MarketDataStreamFaulted silent for the adapter's whole life.
        if (_client is ILiveBrokerMarketDataContinuitySource continuity)
            continuity.MarketDataStreamFaulted += OnMarketDataStreamFaulted;
        if (_client is ILiveBrokerAccountPositions accountPositions)
            accountPositions.AccountPositionChanged += OnAccountPositionChanged;
        if (_client is ILiveBrokerPositionUnrealizedPnlSource unrealizedPnl)
            unrealizedPnl.PositionUnrealizedPnlChanged += OnPositionUnrealizedPnlChanged;
    }

    /// <summary>The wrapped client, for derived adapters; it cannot be replaced.</summary>
    protected IInteractiveBrokersClient Client => _client;

    public bool IsConnected => _client.IsConnected;

    public long AccountId => _client.AccountId;

    /// <summary>
    /// Subscribing here adds to a private backing delegate that the relay handler invokes; it never
    /// touches the wrapped client's own event, so subscribers are called with the adapter as
    /// sender.
    /// </summary>
    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived { add => _spotEventReceived += value; remove => _spotEventReceived -= value; }

    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived { add => _executionEventReceived += value; remove => _executionEventReceived -= value; }

    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived { add => _orderErrorEventReceived += value; remove => _orderErrorEventReceived -= value; }

    public event EventHandler<LiveBrokerMarketDataFault>? MarketDataStreamFaulted { add => _marketDataStreamFaulted += value; remove => _marketDataStreamFaulted -= value; }

    public event EventHandler<LiveBrokerAccountPosition>? AccountPositionChanged { add => _accountPositionChanged += value; remove => _accountPositionChanged -= value; }

    public event EventHandler<LiveBrokerPositionUnrealizedPnl>? PositionUnrealizedPnlChanged { add => _positionUnrealizedPnlChanged += value; remove => _positionUnrealizedPnlChanged -= value; }

    /// <summary>
    /// Connection, reconcile, symbol lookups, spot subscription and history queries pass straight
    /// through with the same arguments and token, so their results and failures are the client's
    /// own.
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken = default) => _client.ConnectAsync(cancellationToken);

    public Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default) => _client.ReconcileAsync(cancellationToken);

    public Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default) => _client.GetSymbolIdAsync(symbolName, cancellationToken);

    public Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default) => _client.GetSymbolNameAsync(symbolId, cancellationToken);

    public Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default) =>
        _client.SubscribeSpotsAsync(symbolIds, includeTimestamp, cancellationToken);

    /// <summary>
    /// When the caller omits the limit, the default of 250 applies and is passed on unchanged.
    /// </summary>
    public Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default) =>
        _client.GetOrderHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);

    public Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default) =>
        _client.GetRecentDealHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);

    /// <summary>
    /// The throw happens synchronously when the method is called, before any task exists, so
    /// callers see it at the call and not on await.
    /// </summary>
    public Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(long symbolId, IReadOnlyCollection<long> volumeLots, CancellationToken cancellationToken) =>
        throw new NotSupportedException("Interactive Brokers does not publish pre-trade broker margin.");

    /// <summary>
    /// Without protection, the client's plain market order runs with two null arguments in the
    /// protection slots. With protection, the request goes ahead only if the protected-orders
    /// capability exists and reports the protection's kind as supported for market orders.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null,
        BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default)
    {
        if (entryProtection is null)
            return _client.PlaceMarketOrderAsync(symbolId, side, volume, label, comment, null, null, enableExtendedHours, cancellationToken);
        // The protection is validated before the capability check, so a malformed one fails the
        // same way on every connection.
        entryProtection.EnsureValid();
        // A missing capability and an unsupported kind both produce the same
        // NotSupportedException, raised before any order call is made.
        if (!LiveBrokerCapabilities.TryGet<IInteractiveBrokersProtectedOrders>(_client, out var protectedOrders)
            || !protectedOrders.EntryProtectionCapabilities.SupportsMarket(entryProtection.Kind))
            throw new NotSupportedException("This Interactive Brokers connection cannot attach the requested protection to a market order.");
        // The protected call takes the protection object itself in place of the two null arguments
        // of the plain call.
        return protectedOrders.PlaceProtectedMarketOrderAsync(symbolId, side, volume, entryProtection, label, comment, enableExtendedHours, cancellationToken);
    }

    /// <summary>
    /// Follows the market-order path, but the capability check asks SupportsPending, so a kind
    /// accepted for market orders can still be refused here.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume, double? limitPrice = null,
        double? stopPrice = null, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default)
    {
        if (entryProtection is null)
            return _client.PlacePendingOrderAsync(symbolId, orderType, side, volume, limitPrice, stopPrice, label, comment, enableExtendedHours, cancellationToken);
        // Validation again precedes the capability check, so an invalid protection fails
        // identically whether or not the connection can protect pending orders.
        entryProtection.EnsureValid();
        if (!LiveBrokerCapabilities.TryGet<IInteractiveBrokersProtectedOrders>(_client, out var protectedOrders)
            || !protectedOrders.EntryProtectionCapabilities.SupportsPending(entryProtection.Kind))
            throw new NotSupportedException("This Interactive Brokers connection cannot attach the requested protection to a pending order.");
        return protectedOrders.PlaceProtectedPendingOrderAsync(symbolId, orderType, side, volume, entryProtection, limitPrice, stopPrice, label, comment, enableExtendedHours, cancellationToken);
    }

    /// <summary>
    /// Passed through with no capability check, unlike the owned-position amend further down, which
    /// throws when its capability is absent.
    /// </summary>
    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(long positionId, double? stopLoss = null, double? takeProfit = null,
        bool clearStopLoss = false, bool clearTakeProfit = false, CancellationToken cancellationToken = default) =>
        _client.AmendPositionProtectionAsync(positionId, stopLoss, takeProfit, clearStopLoss, clearTakeProfit, cancellationToken);

    /// <summary>A live broker holds no simulation state to reset.</summary>
    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException("Interactive Brokers is a live broker; there is no simulation state to reset.");

    /// <summary>
    /// Each query built on Capability throws NotSupportedException when the client lacks the
    /// interface, rather than answering empty.
    /// </summary>
    public Task<LiveBrokerAccountValues> GetAccountValuesAsync(CancellationToken cancellationToken = default) =>
        Capability<ILiveBrokerAccountValuesSource>().GetAccountValuesAsync(cancellationToken);

    /// <summary>
    /// Equity history and cash flows come from the same ILiveBrokerEquityHistorySource, so a client
    /// offers both or neither.
    /// </summary>
    public Task<IReadOnlyList<LiveBrokerEquityPoint>> GetDailyEquityAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default) =>
        Capability<ILiveBrokerEquityHistorySource>().GetDailyEquityAsync(fromUtc, toUtc, cancellationToken);

    public Task<IReadOnlyList<LiveBrokerAccountCashFlow>> GetAccountCashFlowsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default) =>
        Capability<ILiveBrokerEquityHistorySource>().GetAccountCashFlowsAsync(fromUtc, toUtc, cancellationToken);

    public Task<IReadOnlyList<LiveBrokerExecutionFee>> GetExecutionFeesAsync(IReadOnlyList<long> dealIds, CancellationToken cancellationToken = default) =>
        Capability<ILiveBrokerExecutionFeeSource>().GetExecutionFeesAsync(dealIds, cancellationToken);

    /// <summary>
    /// False both when the client lacks the source and when the source reports it does not push;
    /// the flag does not let callers tell the two cases apart.
    /// </summary>
    public bool PushesPositionUnrealizedPnl =>
        LiveBrokerCapabilities.TryGet<ILiveBrokerPositionUnrealizedPnlSource>(_client, out var source) && source.PushesPositionUnrealizedPnl;

    /// <summary>
    /// A missing source yields an already completed task holding a new empty dictionary, so a
    /// polling caller gets no entries instead of an exception.
    /// </summary>
    public Task<IReadOnlyDictionary<long, LiveBrokerPositionUnrealizedPnl>> GetPositionUnrealizedPnlAsync(CancellationToken cancellationToken = default) =>
        LiveBrokerCapabilities.TryGet<ILiveBrokerPositionUnrealizedPnlSource>(_client, out var source)
            ? source.GetPositionUnrealizedPnlAsync(cancellationToken)
            : Task.FromResult<IReadOnlyDictionary<long, LiveBrokerPositionUnrealizedPnl>>(new Dictionary<long, LiveBrokerPositionUnrealizedPnl>());

    /// <summary>
    /// Synchronous, and throws when the client has no protection-order source.
    /// </summary>
    public IReadOnlyList<LiveBrokerProtectionOrder> GetWorkingProtectionOrders(long symbolId) =>
        Capability<ILiveBrokerProtectionOrderSource>().GetWorkingProtectionOrders(symbolId);

    public bool SupportsAmendPositionProtection =>
        LiveBrokerCapabilities.TryGet<ILiveBrokerPositionProtectionCapabilities>(_client, out var capabilities) && capabilities.SupportsAmendPositionProtection;

    /// <summary>
    /// The capability is looked up closed over this adapter's execution-event and trade-side types.
    /// Without it, the call throws before anything is sent.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(long symbolId, ProtoOATradeSide closingSide, long volume, IReadOnlyList<long> entryOrderIds,
        string? label = null, string? comment = null, CancellationToken cancellationToken = default) =>
        Capability<ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>>()
            .ReduceOwnedPositionAsync(symbolId, closingSide, volume, entryOrderIds, label, comment, cancellationToken);

    public bool PushesAccountPositions =>
        LiveBrokerCapabilities.TryGet<ILiveBrokerAccountPositions>(_client, out var positions) && positions.PushesAccountPositions;

    public Task<LiveBrokerAccountPosition> ReadAccountPositionAsync(long symbolId, CancellationToken cancellationToken = default) =>
        Capability<ILiveBrokerAccountPositions>().ReadAccountPositionAsync(symbolId, cancellationToken);

    /// <summary>
    /// Unlike AmendPositionProtectionAsync, this goes through a capability and throws when it is
    /// absent. The trailing holderVolume and entries arguments are forwarded untouched.
    /// </summary>
    public Task<ProtoOAExecutionEvent> AmendOwnedPositionProtectionAsync(long positionId, IReadOnlyList<long> entryOrderIds, double? stopLoss = null,
        double? takeProfit = null, bool clearStopLoss = false, bool clearTakeProfit = false, CancellationToken cancellationToken = default,
        long? holderVolume = null, IReadOnlyList<LiveBrokerOwnedEntry>? entries = null) =>
        Capability<ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>>().AmendOwnedPositionProtectionAsync(
            positionId, entryOrderIds, stopLoss, takeProfit, clearStopLoss, clearTakeProfit, cancellationToken, holderVolume, entries);

    /// <summary>Without the probe, none of the given orders is reported as an exit order of this connection.</summary>
    public Task<IReadOnlyCollection<long>> FindOwnExitOrdersAsync(long symbolId, IReadOnlyList<long> orderIds, CancellationToken cancellationToken = default) =>
        LiveBrokerCapabilities.TryGet<ILiveBrokerOwnedExitOrderProbe>(_client, out var probe)
            ? probe.FindOwnExitOrdersAsync(symbolId, orderIds, cancellationToken)
            : Task.FromResult<IReadOnlyCollection<long>>(Array.Empty<long>());

    /// <summary>Without a resize policy on the connection, the setting is ignored.</summary>
    public Task SetResizeProtectionAfterOutsideTradeAsync(bool enabled, CancellationToken cancellationToken = default) =>
        LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionResizePolicy>(_client, out var policy)
            ? policy.SetResizeProtectionAfterOutsideTradeAsync(enabled, cancellationToken)
            : Task.CompletedTask;

    /// <summary>
    /// The message uses the type's simple name, so for a generic capability it shows the arity
    /// form, for example ILiveBrokerOwnedProtectionAmend`1 without its type argument.
    /// </summary>
    private T Capability<T>() where T : class =>
        LiveBrokerCapabilities.TryGet<T>(_client, out var capability)
            ? capability
            : throw new NotSupportedException("This Interactive Brokers connection does not support " + typeof(T).Name + ".");

    // Events are raised again with this adapter as the sender, so subscribers never see the
    // wrapped client.
    private void OnSpotEventReceived(object? sender, ProtoOASpotEvent e) => _spotEventReceived?.Invoke(this, e);

    /// <summary>
    /// The null-conditional invoke makes an event with no subscribers a no-op instead of a
    /// NullReferenceException.
    /// </summary>
    private void OnExecutionEventReceived(object? sender, ProtoOAExecutionEvent e) => _executionEventReceived?.Invoke(this, e);

    private void OnOrderErrorEventReceived(object? sender, ProtoOAOrderErrorEvent e) => _orderErrorEventReceived?.Invoke(this, e);

    private void OnMarketDataStreamFaulted(object? sender, LiveBrokerMarketDataFault e) => _marketDataStreamFaulted?.Invoke(this, e);

    private void OnAccountPositionChanged(object? sender, LiveBrokerAccountPosition e) => _accountPositionChanged?.Invoke(this, e);

    private void OnPositionUnrealizedPnlChanged(object? sender, LiveBrokerPositionUnrealizedPnl e) => _positionUnrealizedPnlChanged?.Invoke(this, e);
}

/// <summary>
/// The adapter of a crypto-only Interactive Brokers connection: it adds time-in-force order
/// placement, passed straight to the wrapped client.
/// </summary>
public sealed class InteractiveBrokersCryptoLiveBrokerClient(IInteractiveBrokersClient client)
    : InteractiveBrokersLiveBrokerClient(client), WELVORO.Alpaca.ILiveBrokerTimeInForceOrders, ILiveBrokerTimeInForceCapability
{
    /// <summary>The allowed values come from the client.</summary>
    public IReadOnlyList<string> SupportedTimeInForce => Client.SupportedCryptoTimeInForce;

    /// <summary>
    /// The time-in-force string is forwarded as given, together with the prices and labels, to the
    /// wrapped client's method.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceOrderWithTimeInForceAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume,
        string timeInForce, double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null,
        CancellationToken cancellationToken = default) =>
        Client.PlaceOrderWithTimeInForceAsync(symbolId, orderType, side, volume, timeInForce, limitPrice, stopPrice, label, comment, cancellationToken);
}

public sealed partial class InteractiveBrokersLiveBrokerClientFactory
{
    /// <summary>
    /// All three settings are optional and only stored here; a null leaves the matching field null.
    /// </summary>
    public InteractiveBrokersLiveBrokerClientFactory(
        Microsoft.Extensions.Logging.ILoggerFactory? logger = null,
        string? dataDirectory = null,
        string? twsApiAssemblyPath = null)
    {
        _logger = logger;
        _dataDirectory = dataDirectory;
        _twsApiAssemblyPath = twsApiAssemblyPath;
    }
}
