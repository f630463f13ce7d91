/*
 * Provides part of an adapter that exposes a TWS-based Interactive Brokers connection through many
 * live-broker interfaces, holding its configuration, session, logger, cache path, order-link
 * store, connection state and event handlers. Positions are pulled rather than pushed, so a
 * single-symbol read filters a full position fetch. Execution reports count as this client's own
 * only when they match a pending order by account, client id, order id, contract, reference and
 * side.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Microsoft.Extensions.Logging;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private const long NanosPerSecond = 1000000000L;
    private readonly InteractiveBrokersConfiguration configuration;
    private readonly TwsSession session;
    private readonly ILogger<InteractiveBrokersTwsClient> logger;
    private readonly string cacheFilePath;
    private readonly OrderLinkStore orderLinkStore;
    private const byte StateDisconnected = 0, StateConnecting = 1, StateConnected = 2, StateFaulted = 3;
    private int lifecycleState;
    private InteractiveBrokersClient? client;
    private string? accountCurrency;
    private bool isDisposed;
    private EventHandler<ProtoOASpotEvent>? spotEventHandler;
    private EventHandler<ProtoOAExecutionEvent>? executionEventHandler;
    private EventHandler<ProtoOAOrderErrorEvent>? orderErrorEventHandler;
    private EventHandler<LiveBrokerMarketDataFault>? marketDataFaultHandler;
    private EventHandler<LiveBrokerPositionUnrealizedPnl>? positionPnlChanged;
    private EventHandler<TradePrintBatch>? tradePrintHandlers;
    /// <summary>
    /// The accessors discard every subscriber, so this event never fires; together with
    /// PushesAccountPositions being false, callers must poll.
    /// </summary>
    public event EventHandler<LiveBrokerAccountPosition>? AccountPositionChanged { add { } remove { } }
    public bool PushesAccountPositions => false;

    /// <summary>
    /// Fetches all positions with a null first argument and returns the first whose SymbolId
    /// matches, or the type's default value when none does.
    /// </summary>
    public async Task<LiveBrokerAccountPosition> ReadAccountPositionAsync(long symbolId, CancellationToken cancellationToken = default) =>
        (await GetAccountPositionsAsync(null, cancellationToken).ConfigureAwait(false)).FirstOrDefault(item => item.SymbolId == symbolId);

    private bool MatchesOrder(ExecutionRecord execution)
    {
        // Declared before the chain so the out value from TryGetValue stays usable after it.
        OrderRecord? order = null;
        // The && chain short-circuits, so the pending-order lookup runs only after account, client
        // id and a positive NativeId pass.
        bool identity = execution.Account == AccountCode &&
            execution.ClientId == configuration.TwsClientId &&
            execution.NativeId > 0 &&
            pendingOrders.TryGetValue(execution.NativeId, out order) &&
            order.Conid == execution.Conid &&
            execution.OrderId == execution.NativeId &&
            order.Reference == execution.Reference;
        if (!identity) return false;
        // The null-forgiving operator holds here because identity can only be true after
        // TryGetValue succeeded.
        string orderSide = order!.Side;
        string executionSide = execution.Side;
        // Either buy text marks a buy and anything else counts as a sell, so an order with
        // BuyAction matches only a buy execution.
        bool isBuy = executionSide == Resources.Messages.BoughtSide() || executionSide == Resources.Messages.BuyAction();
        return orderSide == (isBuy ? Resources.Messages.BuyAction() : Resources.Messages.SellAction());
    }
}
