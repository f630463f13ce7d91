/*
 * Adapts Alpaca trading and market data clients to the live-broker interfaces, as two clients, one
 * client used for both roles, or a pair of leased shared connections. Trading, account and order
 * calls go to the trading client. Symbol, quote, bar and tick calls go to the market data client,
 * with the trading client first registered for that symbol through `_cacheSymbolReference`. When a
 * shared market data stream is used, this instance keeps its own spot and minute-bar subscription
 * sets and forwards only stream events for symbols it holds. Spot events pass a per-symbol
 * snapshot check that drops stale and repeated quotes. Callers connect with `ConnectAsync` or
 * `ConnectMarketDataAsync` before use; `Dispose` unhooks every upstream handler and then either
 * disposes the clients or hands back leases and subscriptions.
 */
using WELVORO.Alpaca;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// One object serves every listed capability interface; `SupportsCapability` decides at runtime
/// which of them the underlying trading client can really honour.
/// </summary>
public class AlpacaRelayUpstreamClient :
    IRelayUpstreamClient,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Fault code for a fault tied to one symbol's stream; in shared mode such a fault is forwarded
    /// only if this instance holds a minute-bar subscription for that symbol.
    /// </summary>
    private const string SymbolStreamFaultCode = "symbol_stream_fault";

    /// <summary>
    /// The public constructor passes the same client for both roles, so this field and
    /// `_marketDataClient` can be one instance; several methods check that with `ReferenceEquals`.
    /// </summary>
    private readonly AlpacaClient _tradingClient;
    private readonly AlpacaClient _marketDataClient;
    /// <summary>
    /// Set only by the internal shared constructor. Throughout the class, a null
    /// `_sharedMarketDataConnection` is the test for standalone mode, where this object owns and
    /// disposes its clients.
    /// </summary>
    private readonly ClientLease? _sharedTradingConnection;
    private readonly SharedAlpacaStream? _sharedMarketDataConnection;
    /// <summary>
    /// Fallback for order calls that pass no extended-hours flag, and the only value used by the
    /// close and reduce paths. The public constructor leaves it null.
    /// </summary>
    private readonly bool? _defaultEnableExtendedHours;
    /// <summary>
    /// Applied once, at the end of `ConnectAsync`, and only for non-crypto accounts.
    /// </summary>
    private readonly bool? _initialResizeProtectionAfterOutsideTrade;
    private readonly ILogger<AlpacaRelayUpstreamClient>? _logger;
    /// <summary>
    /// Serialises subscribe, unsubscribe and the subscription part of `Dispose` across awaits. The
    /// plain locks below cannot be held over an await, so this gate keeps two mutations from
    /// interleaving around an upstream call.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionMutationGate = new(1, 1);
    /// <summary>
    /// Guards both subscription sets; event handlers, `IsConnected` and reconnect logic read the
    /// sets under this lock.
    /// </summary>
    private readonly object _subscriptionSync = new();
    /// <summary>
    /// Symbols this instance has asked the shared stream for; consulted only in shared mode to
    /// filter events coming from the shared stream.
    /// </summary>
    private readonly HashSet<long> _spotSubscriptions = new();
    private readonly HashSet<long> _minuteBarSubscriptions = new();
    /// <summary>
    /// Guards `_spotSnapshots`. When both locks are needed, `_subscriptionSync` is always taken
    /// first, which keeps the lock order the same on every path.
    /// </summary>
    private readonly object _spotSnapshotSync = new();
    /// <summary>
    /// Last accepted spot per symbol, used by `_acceptSpotSnapshotLocked` to drop stale or repeated
    /// quotes.
    /// </summary>
    private readonly Dictionary<long, SpotSnapshot> _spotSnapshots = new();
    /// <summary>
    /// Holds 0 while live and 1 once disposed, switched with `Interlocked.Exchange` so that
    /// `Dispose` runs its body once.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// True after `ConnectMarketDataAsync` and false after `ConnectAsync`; decides which link
    /// `IsConnected` and `ReconnectAsync` look at.
    /// </summary>
    private bool _marketDataOnly;
    private bool _hasConnected;

    /// <summary>
    /// Standalone mode with one client in both roles, no extended-hours default and no logger.
    /// Without a logger, exceptions from spot subscribers are caught and not logged.
    /// </summary>
    public AlpacaRelayUpstreamClient(AlpacaClient client)
        : this(
            client,
            client,
            defaultEnableExtendedHours: null,
            logger: null)
    {
    }

    /// <summary>
    /// Hooks the five upstream events that this class re-raises; `Dispose` unhooks exactly the same
    /// five.
    /// </summary>
    private AlpacaRelayUpstreamClient(
        AlpacaClient tradingClient,
        AlpacaClient marketDataClient,
        bool? defaultEnableExtendedHours,
        ILogger<AlpacaRelayUpstreamClient>? logger = null,
        bool? initialResizeProtectionAfterOutsideTrade = null)
    {
        // Fields are assigned before the handlers are attached, so a handler that fires at once
        // already sees the clients and logger.
        _tradingClient = tradingClient;
        _marketDataClient = marketDataClient;
        _defaultEnableExtendedHours = defaultEnableExtendedHours;
        _initialResizeProtectionAfterOutsideTrade = initialResizeProtectionAfterOutsideTrade;
        _logger = logger;
        _marketDataClient.SpotEventReceived += OnMarketSpotEventReceived;
        _tradingClient.ExecutionEventReceived += OnUpstreamExecutionEventReceived;
        _tradingClient.OrderErrorEventReceived += OnUpstreamOrderErrorEventReceived;
        _marketDataClient.MinuteBarReceived += OnMarketMinuteBarReceived;
        _marketDataClient.MarketDataStreamFaulted += OnMarketDataStreamFaulted;
    }

    /// <summary>
    /// Shared mode. The chained constructor attaches the handlers first; the leases are then
    /// recorded here, and their presence switches every later method to the per-instance
    /// subscription bookkeeping.
    /// </summary>
    internal AlpacaRelayUpstreamClient(
        ClientLease sharedTrading,
        SharedAlpacaStream sharedMarket,
        bool defaultEnableExtendedHours,
        ILogger<AlpacaRelayUpstreamClient>? logger,
        bool? initialResizeProtectionAfterOutsideTrade = null)
        : this(
            sharedTrading.Client,
            sharedMarket.Client,
            defaultEnableExtendedHours,
            logger,
            initialResizeProtectionAfterOutsideTrade)
    {
        _sharedTradingConnection = sharedTrading;
        _sharedMarketDataConnection = sharedMarket;
    }

    public bool IsConnected
    {
        get
        {
            // Standalone: in market-data-only mode only the market data link counts; otherwise the
            // trading client's own `IsConnected` decides.
            if (_sharedMarketDataConnection == null)
                return _marketDataOnly ? _marketDataClient.IsMarketDataConnected : _tradingClient.IsConnected;
            if (_marketDataOnly)
                return _marketDataClient.IsMarketDataConnected;
            // Shared mode with trading in use: the trading link must be up whatever the market
            // data state.
            if (!_tradingClient.IsTradingConnected)
                return false;

            lock (_subscriptionSync)
            {
                // With no market subscriptions of its own, this instance does not depend on the
                // shared stream, so it reports connected even while that stream is down.
                if (_spotSubscriptions.Count == 0 && _minuteBarSubscriptions.Count == 0 && !HasAdditionalMarketSubscriptions)
                    return true;

                return _marketDataClient.IsMarketDataConnected;
            }
        }
    }

    public long AccountId => _tradingClient.AccountId;
    public string AccountIdentifier => _tradingClient.AccountIdentifier;

    /// <summary>
    /// Crypto accounts get no native entry protection; any other account gets the Alpaca set.
    /// </summary>
    public EntryProtectionCapabilities EntryProtectionCapabilities =>
        _tradingClient.UseCrypto
            ? EntryProtectionCapabilities.None
            : EntryProtectionCapabilities.Alpaca;

    protected AlpacaClient MarketDataClient => _marketDataClient;
    /// <summary>
    /// Market data confirmation is offered only when the market data client is not in crypto mode.
    /// </summary>
    internal bool SupportsMarketDataConfirmation => !_marketDataClient.UseCrypto;
    internal Task<AlpacaClient.AlpacaMarketDataSnapshot?> GetMarketDataSnapshotAsync(
        long[] keepSymbols,
        long[] removeSymbols) =>
        _marketDataClient.GetMarketSnapshotAsync(keepSymbols, removeSymbols);

    protected AlpacaClient TradingClient => _tradingClient;

    /// <summary>
    /// Hook for derived classes to drop their own subscriptions; `Dispose` calls it before
    /// unhooking events.
    /// </summary>
    protected virtual void DisposeAdditionalSubscriptions()
    {
    }

    /// <summary>
    /// Derived classes return true when they hold market subscriptions beyond the two sets here.
    /// The value counts toward `IsConnected`, reconnect and fault forwarding in the same way as
    /// those sets.
    /// </summary>
    protected virtual bool HasAdditionalMarketSubscriptions => false;

    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived;
    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived;
    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived;
    public event EventHandler<WELVORO.Core.LiveBroker.LiveBrokerMinuteBar>? MinuteBarReceived;
    public event EventHandler<WELVORO.Core.LiveBroker.LiveBrokerMarketDataFault>? MarketDataStreamFaulted;

    /// <summary>
    /// Order matters: trading connects first, then market data, then the resize setting. The mode
    /// flags change only after all three succeed, so a failure at any step leaves the earlier mode
    /// in place.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _tradingClient.ConnectAsync(cancellationToken).ConfigureAwait(false);
        await _marketDataClient.ConnectMarketDataAsync(cancellationToken).ConfigureAwait(false);
        if (!_tradingClient.UseCrypto && _initialResizeProtectionAfterOutsideTrade.HasValue)
            await _tradingClient.SetResizeProtectionAfterOutsideTradeAsync(
                _initialResizeProtectionAfterOutsideTrade.Value,
                cancellationToken).ConfigureAwait(false);
        _marketDataOnly = false;
        _hasConnected = true;
    }

    public async Task ConnectMarketDataAsync(CancellationToken cancellationToken = default)
    {
        // Once a full connection exists, a market-data-only request reconnects the full session
        // instead of dropping to market-data-only mode.
        if (_hasConnected && !_marketDataOnly)
        {
            await ConnectAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        await _marketDataClient.ConnectMarketDataAsync(cancellationToken).ConfigureAwait(false);
        _marketDataOnly = true;
        _hasConnected = true;
    }

    /// <summary>
    /// Reconnects only the link the current mode depends on.
    /// </summary>
    public Task ReconnectAsync(CancellationToken cancellationToken = default) =>
        _marketDataOnly
            ? _marketDataClient.ForceReconnectMarketDataAsync(cancellationToken)
            : ForceReconnectSessionAsync(cancellationToken);

    private async Task ForceReconnectSessionAsync(CancellationToken cancellationToken)
    {
        // The trading session is forced back first; the market data decision below depends on
        // subscriptions read afterwards.
        await _tradingClient.ForceReconnectAsync(cancellationToken).ConfigureAwait(false);

        bool hasMarketSubscriptions;
        lock (_subscriptionSync)
        {
            hasMarketSubscriptions = _spotSubscriptions.Count > 0
                || _minuteBarSubscriptions.Count > 0
                || HasAdditionalMarketSubscriptions;
        }

        // Standalone always reconnects market data. In shared mode the shared stream is
        // reconnected only when this instance holds market subscriptions.
        if (_sharedMarketDataConnection == null || hasMarketSubscriptions)
            await _marketDataClient.ForceReconnectMarketDataAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both connections must resolve a name to the same id, because later calls pass one id to
    /// either client. When both roles share one client, the second lookup is skipped.
    /// </summary>
    public async Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default)
    {
        var symbolId = await _tradingClient.GetSymbolIdAsync(symbolName, cancellationToken).ConfigureAwait(false);
        if (ReferenceEquals(_marketDataClient, _tradingClient))
            return symbolId;

        var marketDataSymbolId = await _marketDataClient.GetSymbolIdAsync(symbolName, cancellationToken).ConfigureAwait(false);
        // For example, if the trading connection returns 42 and the market data connection returns
        // null or 43, this throws instead of returning 42.
        if (marketDataSymbolId != symbolId)
            throw new InvalidOperationException($"Symbol '{symbolName}' resolves to different ids on the trading and market data connections.");

        return symbolId;
    }

    /// <summary>
    /// Passes the trading client and the id to the market data client's `CacheSymbolReference`,
    /// then returns the id unchanged so calls can wrap their argument inline.
    /// </summary>
    private long _cacheSymbolReference(long symbolId)
    {
        _marketDataClient.CacheSymbolReference(_tradingClient, symbolId);
        return symbolId;
    }

    public Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default) =>
        _marketDataClient.GetSymbolNameAsync(_cacheSymbolReference(symbolId), cancellationToken);

    public Task<ProtoOASymbol?> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken = default) =>
        _marketDataClient.GetSymbolDetailsAsync(_cacheSymbolReference(symbolId), cancellationToken);

    public Task<LiveBrokerQuantityContract?> GetQuantityContractAsync(long symbolId, CancellationToken cancellationToken = default) =>
        _marketDataClient.GetQuantityContractAsync(_cacheSymbolReference(symbolId), cancellationToken);

    public Task<LiveBrokerPriceContract?> GetPriceContractAsync(long symbolId, CancellationToken cancellationToken = default) =>
        _marketDataClient.GetPriceContractAsync(_cacheSymbolReference(symbolId), cancellationToken);

    public Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default) =>
        _tradingClient.GetOrderHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);

    public Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default) =>
        _tradingClient.GetRecentDealHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);

    public Task<LiveBrokerReadableDealHistory<ProtoOADeal>> GetReadableDealHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default) =>
        _tradingClient.GetReadableDealHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken);

    public bool SupportsLatestQuote => _marketDataClient.SupportsLatestQuote;

    public Task<LiveBrokerLatestQuote?> GetLatestQuoteAsync(long symbolId, CancellationToken cancellationToken = default) =>
        _marketDataClient.GetLatestQuoteAsync(_cacheSymbolReference(symbolId), cancellationToken);

    /// <summary>
    /// Standalone mode sends the whole list straight on. In shared mode only positive, new,
    /// distinct ids reach the shared stream; for example, input [5, 5, 0, 7] with 7 already held
    /// sends only [5].
    /// </summary>
    public async Task SubscribeSpotsAsync(
        IEnumerable<long> symbolIds,
        bool includeTimestamp = true,
        CancellationToken cancellationToken = default)
    {
        // The ids are materialised once, so `_cacheSymbolReference` runs exactly once per id even
        // though the sequence is read again later.
        symbolIds = symbolIds.Select(_cacheSymbolReference).ToArray();
        if (_sharedMarketDataConnection == null)
        {
            await _marketDataClient.SubscribeSpotsAsync(symbolIds, includeTimestamp, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        await _subscriptionMutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            long[] requestedSymbolIds;
            // New ids are added before the await, so events for them arriving during the upstream
            // call already pass the subscription filter.
            lock (_subscriptionSync)
            {
                requestedSymbolIds =
                    symbolIds.Where(id => id > 0L).Distinct().Where(id => !_spotSubscriptions.Contains(id)).ToArray();

                foreach (var symbolId in requestedSymbolIds)
                    _spotSubscriptions.Add(symbolId);
            }

            if (requestedSymbolIds.Length == 0)
                return;

            try
            {
                await _sharedMarketDataConnection
                    .SubscribeSpotsAsync(requestedSymbolIds, includeTimestamp, cancellationToken)
                    .ConfigureAwait(false);

                // The shared stream may already hold a quote for a symbol that another lease
                // subscribed to earlier. Replaying it gives subscribers a current price without
                // waiting for the next tick. The replay flag makes an equal-timestamp copy count
                // as already seen.
                foreach (var symbolId in requestedSymbolIds)
                {
                    if (_marketDataClient.TryGetLatestSpotSnapshot(symbolId, out var snapshot))
                        OnMarketSpotEventReceived(snapshot, replayBufferedSnapshot: true);
                }
            }
            catch
            {
                // On failure the ids added above are removed together with any snapshot a replay
                // stored, leaving both collections as they were before the call.
                lock (_subscriptionSync)
                {
                    lock (_spotSnapshotSync)
                    {
                        foreach (var symbolId in requestedSymbolIds)
                        {
                            _spotSubscriptions.Remove(symbolId);
                            _spotSnapshots.Remove(symbolId);
                        }
                    }
                }
                throw;
            }
        }
        finally
        {
            _subscriptionMutationGate.Release();
        }
    }

    /// <summary>
    /// Only ids this instance actually holds are sent upstream, so a caller cannot unsubscribe a
    /// symbol that another lease on the shared stream still needs.
    /// </summary>
    public async Task UnsubscribeSpotsAsync(
        IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default)
    {
        if (_sharedMarketDataConnection == null)
        {
            await _marketDataClient.UnsubscribeSpotsAsync(symbolIds, cancellationToken).ConfigureAwait(false);
            return;
        }

        await _subscriptionMutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            long[] removableSymbolIds;
            lock (_subscriptionSync)
            {
                removableSymbolIds =
                    symbolIds.Where(id => id > 0L).Distinct().Where(_spotSubscriptions.Contains).ToArray();
            }

            if (removableSymbolIds.Length == 0)
                return;

            // The sets are updated only after the upstream call succeeds; if it throws, the ids
            // stay subscribed and events keep flowing for them.
            await _sharedMarketDataConnection.UnsubscribeSpotsAsync(removableSymbolIds, cancellationToken).ConfigureAwait(false);

            lock (_subscriptionSync)
            {
                lock (_spotSnapshotSync)
                {
                    foreach (var symbolId in removableSymbolIds)
                    {
                        _spotSubscriptions.Remove(symbolId);
                        // The snapshot is dropped too, so a later resubscribe accepts the first
                        // quote even if it equals the last one seen.
                        _spotSnapshots.Remove(symbolId);
                    }
                }
            }
        }
        finally
        {
            _subscriptionMutationGate.Release();
        }
    }

    /// <summary>
    /// Same flow as `SubscribeSpotsAsync` with minute bars, minus the buffered replay and with no
    /// snapshot cleanup on failure.
    /// </summary>
    public async Task SubscribeMinuteBarsAsync(
        IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default)
    {
        symbolIds = symbolIds.Select(_cacheSymbolReference).ToArray();
        if (_sharedMarketDataConnection == null)
        {
            await _marketDataClient.SubscribeMinuteBarsAsync(symbolIds, cancellationToken).ConfigureAwait(false);
            return;
        }

        await _subscriptionMutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            long[] requestedSymbolIds;
            lock (_subscriptionSync)
            {
                // For example, [3, 3, -1] with nothing held yields [3]; if 3 is already held, the
                // method returns without an upstream call.
                requestedSymbolIds = symbolIds
                    .Where(id => id > 0L)
                    .Distinct()
                    .Where(id => !_minuteBarSubscriptions.Contains(id))
                    .ToArray();

                foreach (var id in requestedSymbolIds)
                    _minuteBarSubscriptions.Add(id);
            }

            if (requestedSymbolIds.Length == 0)
                return;

            try
            {
                await _sharedMarketDataConnection
                    .SubscribeMinuteBarsAsync(requestedSymbolIds, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                lock (_subscriptionSync)
                {
                    foreach (var id in requestedSymbolIds)
                        _minuteBarSubscriptions.Remove(id);
                }
                throw;
            }
        }
        finally
        {
            _subscriptionMutationGate.Release();
        }
    }

    /// <summary>
    /// Mirrors `UnsubscribeSpotsAsync` for minute bars: ids are filtered to those held and removed
    /// only after upstream success.
    /// </summary>
    public async Task UnsubscribeMinuteBarsAsync(
        IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default)
    {
        if (_sharedMarketDataConnection == null)
        {
            await _marketDataClient.UnsubscribeMinuteBarsAsync(symbolIds, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        await _subscriptionMutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            long[] removableSymbolIds;
            lock (_subscriptionSync)
            {
                removableSymbolIds = symbolIds
                    .Where(id => id > 0L)
                    .Distinct()
                    .Where(_minuteBarSubscriptions.Contains)
                    .ToArray();
            }

            if (removableSymbolIds.Length == 0)
                return;

            await _sharedMarketDataConnection
                .UnsubscribeMinuteBarsAsync(removableSymbolIds, cancellationToken)
                .ConfigureAwait(false);

            lock (_subscriptionSync)
            {
                foreach (var id in removableSymbolIds)
                    _minuteBarSubscriptions.Remove(id);
            }
        }
        finally
        {
            _subscriptionMutationGate.Release();
        }
    }

    public Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default) =>
        _tradingClient.ReconcileAsync(cancellationToken);

    public Task<ProtoOATrader?> GetTraderAsync(CancellationToken cancellationToken = default) =>
        _tradingClient.GetTraderAsync(cancellationToken);

    public Task<string?> GetAccountCurrencyAsync(CancellationToken cancellationToken = default) =>
        _tradingClient.GetAccountCurrencyAsync(cancellationToken);

    public Task<LiveBrokerAccountValues?> GetAccountValuesAsync(CancellationToken cancellationToken = default) =>
        _tradingClient.GetAccountValuesAsync(cancellationToken);

    public Task<IReadOnlyList<LiveBrokerEquityPoint>> GetDailyEquityAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default) =>
        _tradingClient.GetDailyEquityAsync(fromUtc, toUtc, cancellationToken);

    public Task<IReadOnlyList<LiveBrokerAccountCashFlow>> GetAccountCashFlowsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default) =>
        _tradingClient.GetAccountCashFlowsAsync(fromUtc, toUtc, cancellationToken);

    /// <summary>
    /// Protection is converted before `markDispatched` runs, so an unsupported or invalid
    /// protection throws before the submission is marked dispatched.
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
        BrokerSubmissionGuard.RunAsync(async markDispatched =>
        {
            var protection = _AlpacaStopLoss(entryProtection);
            markDispatched();
            return await _tradingClient.PlaceMarketOrderAsync(
                symbolId,
                side,
                volume,
                label,
                comment,
                protection.stopLoss,
                protection.takeProfit,
                _resolveEnableExtendedHours(enableExtendedHours),
                cancellationToken).ConfigureAwait(false);
        }, false);

    /// <summary>
    /// Same guard pattern as `PlaceMarketOrderAsync`; here the stop-loss and take-profit values go
    /// after the cancellation token in the call.
    /// </summary>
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
        BrokerSubmissionGuard.RunAsync(async markDispatched =>
        {
            var protection = _AlpacaStopLoss(entryProtection);
            markDispatched();
            return await _tradingClient.PlacePendingOrderAsync(
                symbolId,
                orderType,
                side,
                volume,
                limitPrice,
                stopPrice,
                label,
                comment,
                _resolveEnableExtendedHours(enableExtendedHours),
                cancellationToken,
                protection.stopLoss,
                protection.takeProfit).ConfigureAwait(false);
        }, false);

    /// <summary>
    /// Only the AbsolutePrices kind is accepted. Stop loss and take profit are each optional and
    /// converted to double. Null protection yields (null, null). EnsureValid runs before the kind
    /// check.
    /// </summary>
    private static (double? stopLoss, double? takeProfit) _AlpacaStopLoss(
        BrokerEntryProtection? entryProtection)
    {
        if (entryProtection == null)
            return (null, null);

        entryProtection.EnsureValid();
        if (entryProtection.Kind != BrokerEntryProtectionKind.AbsolutePrices)
            throw new NotSupportedException($"Alpaca supports native entry bracket children only as {nameof(BrokerEntryProtectionKind.AbsolutePrices)}.");

        // Each side converts independently, so protection with only a take profit yields (null,
        // takeProfit).
        return (
            entryProtection.StopLoss.HasValue ? (double)entryProtection.StopLoss.Value : null,
            entryProtection.TakeProfit.HasValue ? (double)entryProtection.TakeProfit.Value : null);
    }

    /// <summary>
    /// Any interface this object does not implement is rejected first. The listed interfaces are
    /// answered true, and every other implemented interface is left to the trading client. For
    /// example, `ILiveBrokerLatestQuoteSource` is implemented but not listed, so the trading client
    /// answers for it.
    /// </summary>
    public bool SupportsCapability(Type capabilityInterface)
    {
        ArgumentNullException.ThrowIfNull(capabilityInterface);
        return capabilityInterface switch
        {
            _ when !capabilityInterface.IsInstanceOfType(this) => false,
            _ when capabilityInterface == typeof(ILiveBrokerPositionProtectionCapabilities) => true,
            _ when capabilityInterface == typeof(ILiveBrokerNativeProtectionExecutionSource) => true,
            _ when capabilityInterface == typeof(ILiveBrokerProtectionOrderSource) => true,
            _ when capabilityInterface == typeof(ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>) => true,
            _ when capabilityInterface == typeof(ILiveBrokerOwnedExitOrderProbe) => true,
            _ when capabilityInterface == typeof(ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>) => true,
            _ when capabilityInterface == typeof(ILiveBrokerProtectionResizePolicy) => true,
            _ => _tradingClient.SupportsCapability(capabilityInterface)
        };
    }

    public bool SupportsAmendPositionProtection => _tradingClient.SupportsAmendPositionProtection;

    public bool ResizeProtectionAfterOutsideTrade => _tradingClient.ResizeProtectionAfterOutsideTrade;

    public Task SetResizeProtectionAfterOutsideTradeAsync(
        bool enabled,
        CancellationToken cancellationToken = default) =>
        _tradingClient.SetResizeProtectionAfterOutsideTradeAsync(enabled, cancellationToken);

    public IReadOnlyList<LiveBrokerProtectionOrder> GetWorkingProtectionOrders(long symbolId) =>
        _tradingClient.GetWorkingProtectionOrders(symbolId);

    public Task<IReadOnlyCollection<long>> FindOwnExitOrdersAsync(
        long symbolId,
        IReadOnlyList<long> candidateOrderIds,
        CancellationToken cancellationToken = default) =>
        _tradingClient.FindOwnExitOrdersAsync(symbolId, candidateOrderIds, cancellationToken);

    /// <summary>
    /// Builds an exit plan from bare ids, with null and 0L in the plan's fifth and sixth positions
    /// and each entry paired with 0L. The extended-hours default is passed both inside the plan and
    /// as an argument.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(
        long symbolId,
        ProtoOATradeSide closingSide,
        long volume,
        IReadOnlyList<long> entryOrderIds,
        string? label = null,
        string? comment = null,
        CancellationToken cancellationToken = default) =>
        _tradingClient.ReduceOwnedPositionAsync(
            new LiveBrokerOwnedExitPlan<ProtoOATradeSide>(
                symbolId, closingSide, volume,
                null, 0L,
                entryOrderIds.Select(id => new LiveBrokerOwnedEntry(id, 0L)).ToArray(),
                label, comment,
                _defaultEnableExtendedHours),
            _defaultEnableExtendedHours,
            cancellationToken);

    /// <summary>
    /// The plan is passed through unchanged; only the extended-hours default is added alongside it.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(
        LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan,
        CancellationToken cancellationToken = default) =>
        _tradingClient.ReduceOwnedPositionAsync(plan, _defaultEnableExtendedHours, cancellationToken);

    public Task<ProtoOAExecutionEvent> AmendOwnedPositionProtectionAsync(
        long positionId,
        IReadOnlyList<long> entryOrderIds,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default,
        long? holderVolume = null,
        IReadOnlyList<LiveBrokerOwnedEntry>? entries = null) =>
        _tradingClient.AmendOwnedPositionProtectionAsync(
            positionId,
            entryOrderIds,
            stopLoss,
            takeProfit,
            clearStopLoss,
            clearTakeProfit,
            cancellationToken,
            holderVolume,
            entries);

    /// <summary>
    /// Close paths never take a per-call extended-hours flag; they always use
    /// `_defaultEnableExtendedHours`.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ClosePositionVolumeAsync(
        long positionId,
        long volume,
        ProtoOATradeSide expectedSide,
        CancellationToken cancellationToken = default) =>
        _tradingClient.ClosePositionVolumeAsync(positionId, volume, expectedSide, _defaultEnableExtendedHours, cancellationToken);

    public Task<ProtoOAExecutionEvent> ClosePositionAsync(
        long positionId,
        long? volume = null,
        CancellationToken cancellationToken = default) =>
        _tradingClient.ClosePositionAsync(positionId, volume, _defaultEnableExtendedHours, cancellationToken);

    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
        long positionId,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default) =>
        _tradingClient.AmendPositionProtectionAsync(positionId, stopLoss, takeProfit, clearStopLoss, clearTakeProfit, cancellationToken);

    public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(
        long orderId,
        double? limitPrice = null,
        double? stopPrice = null,
        CancellationToken cancellationToken = default) =>
        _tradingClient.AmendPendingOrderAsync(orderId, limitPrice, stopPrice, cancellationToken);

    public Task<ProtoOAExecutionEvent> CancelOrderAsync(
        long orderId,
        CancellationToken cancellationToken = default) =>
        _tradingClient.CancelOrderAsync(orderId, cancellationToken);

    /// <summary>
    /// Always throws, whatever the account or mode.
    /// </summary>
    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException("Alpaca broker accounts do not support simulated execution state resets.");

    /// <summary>
    /// History streams come from the market data client after the symbol reference is cached, as
    /// for quotes.
    /// </summary>
    public IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default) =>
        _marketDataClient.GetTrendbarsAsync(_cacheSymbolReference(symbolId), period, fromTimestamp, toTimestamp, cancellationToken);

    public IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(
        long symbolId,
        ProtoOAQuoteType quoteType,
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default) =>
        _marketDataClient.GetTickDataAsync(_cacheSymbolReference(symbolId), quoteType, fromTimestamp, toTimestamp, cancellationToken);

    public void Dispose()
    {
        // The first call sets the state to 1; any later or concurrent call sees 1 and returns at
        // once.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
            return;

        DisposeAdditionalSubscriptions();

        // Handlers are removed before any client is disposed or lease released, so no event
        // reaches this instance while it is being torn down.
        _marketDataClient.SpotEventReceived -= OnMarketSpotEventReceived;
        _tradingClient.ExecutionEventReceived -= OnUpstreamExecutionEventReceived;
        _tradingClient.OrderErrorEventReceived -= OnUpstreamOrderErrorEventReceived;
        _marketDataClient.MinuteBarReceived -= OnMarketMinuteBarReceived;
        _marketDataClient.MarketDataStreamFaulted -= OnMarketDataStreamFaulted;

        // Standalone mode owns its clients. When one client serves both roles it is disposed only
        // once.
        if (_sharedMarketDataConnection == null)
        {
            _tradingClient.Dispose();
            if (!ReferenceEquals(_marketDataClient, _tradingClient))
                _marketDataClient.Dispose();
            return;
        }

        long[] spotSubscriptions;
        long[] minuteBarSubscriptions;

        // The synchronous wait blocks until any subscribe or unsubscribe still in progress
        // finishes, so the lists taken below include its result.
        _subscriptionMutationGate.Wait();
        try
        {
            lock (_subscriptionSync)
            {
                spotSubscriptions = _spotSubscriptions.ToArray();
                minuteBarSubscriptions = _minuteBarSubscriptions.ToArray();
                _spotSubscriptions.Clear();
                _minuteBarSubscriptions.Clear();
            }
        }
        finally
        {
            _subscriptionMutationGate.Release();
        }

        // Subscriptions are handed back outside the gate, as a list taken while the gate was held.
        // Each lease is released once per client, so its idle callback finds the count that is left.
        _sharedMarketDataConnection?.RemoveLease();
        _sharedMarketDataConnection?.RemoveSubscriptions(spotSubscriptions, minuteBarSubscriptions);
        // `NotifyReleased` runs only when `Release` reports that no holders remain.
        if (_sharedTradingConnection?.Release() == 0)
            _sharedTradingConnection.NotifyReleased();
    }

    /// <summary>
    /// Live stream events are never treated as replays.
    /// </summary>
    private void OnMarketSpotEventReceived(object? sender, ProtoOASpotEvent args) =>
        OnMarketSpotEventReceived(args, replayBufferedSnapshot: false);

    private void OnMarketSpotEventReceived(
        ProtoOASpotEvent args,
        bool replayBufferedSnapshot)
    {
        // In shared mode, symbols this instance has not subscribed to are dropped before the
        // snapshot check. Both locks are held in the fixed order, so a concurrent unsubscribe
        // cannot remove the symbol between the two checks.
        if (_sharedMarketDataConnection != null)
        {
            lock (_subscriptionSync)
            {
                if (!_spotSubscriptions.Contains(args.SymbolId))
                    return;

                lock (_spotSnapshotSync)
                {
                    if (!_acceptSpotSnapshotLocked(args, replayBufferedSnapshot))
                        return;
                }
            }
        }
        else
        {
            lock (_spotSnapshotSync)
            {
                if (!_acceptSpotSnapshotLocked(args, replayBufferedSnapshot))
                    return;
            }
        }

        // Each subscriber is called on its own, so one that throws is logged and the rest still
        // receive the event.
        foreach (EventHandler<ProtoOASpotEvent> handler in SpotEventReceived?.GetInvocationList()
                     ?? Array.Empty<Delegate>())
        {
            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unhandled exception processing spot event for symbol {SymbolId}", args.SymbolId);
            }
        }
    }

    /// <summary>
    /// Must be called with `_spotSnapshotSync` held. Example: with a stored timestamp of 1000, bid
    /// 10 and ask 11, a quote at 999 is rejected. One at 1000 with the same prices is rejected. One
    /// at 1000 with bid 12 is accepted. A replay at 1000 is rejected whatever its prices. A quote
    /// without a timestamp counts as 0, so after any stamped quote it is rejected.
    /// </summary>
    private bool _acceptSpotSnapshotLocked(ProtoOASpotEvent args, bool replayBufferedSnapshot)
    {
        if (_spotSnapshots.TryGetValue(args.SymbolId, out var previous))
        {
            var timestamp = args.HasTimestamp ? args.Timestamp : 0L;
            if (timestamp < previous.Timestamp)
                return false;
            if (timestamp == previous.Timestamp && (replayBufferedSnapshot || previous.Matches(args)))
                return false;
        }

        // The first quote for a symbol is always accepted.
        _spotSnapshots[args.SymbolId] = SpotSnapshot.Create(args);
        return true;
    }

    /// <summary>
    /// Execution events and order errors are forwarded without any subscription filter, in every
    /// mode.
    /// </summary>
    private void OnUpstreamExecutionEventReceived(object? sender, ProtoOAExecutionEvent args) =>
        ExecutionEventReceived?.Invoke(this, args);

    private void OnUpstreamOrderErrorEventReceived(object? sender, ProtoOAOrderErrorEvent args) =>
        OrderErrorEventReceived?.Invoke(this, args);

    private void OnMarketMinuteBarReceived(object? sender, WELVORO.Core.LiveBroker.LiveBrokerMinuteBar args)
    {
        // In shared mode, bars for symbols this instance did not subscribe to are dropped;
        // standalone forwards every bar.
        if (_sharedMarketDataConnection != null)
        {
            lock (_subscriptionSync)
            {
                if (!_minuteBarSubscriptions.Contains(args.SymbolId))
                    return;
            }
        }

        MinuteBarReceived?.Invoke(this, args);
    }

    private void OnMarketDataStreamFaulted(object? sender, WELVORO.Core.LiveBroker.LiveBrokerMarketDataFault args)
    {
        if (_sharedMarketDataConnection != null)
        {
            lock (_subscriptionSync)
            {
                // In shared mode, an instance with no market subscriptions ignores stream faults.
                if (_minuteBarSubscriptions.Count == 0
                    && _spotSubscriptions.Count == 0
                    && !HasAdditionalMarketSubscriptions)
                    return;

                // A single-symbol fault passes only when the symbol is in the minute-bar set, so a
                // spot-only symbol's fault is dropped here.
                if (args.Code == SymbolStreamFaultCode
                    && args.SymbolId is long id
                    && !_minuteBarSubscriptions.Contains(id))
                    return;
            }
        }

        // Clearing snapshots, for one symbol or for all when the fault has no symbol, lets the
        // first quote after recovery through even if it repeats the last one.
        lock (_spotSnapshotSync)
        {
            long? symbolId = args.SymbolId;
            if (symbolId.HasValue)
                _spotSnapshots.Remove(symbolId.Value);
            else
                _spotSnapshots.Clear();
        }

        MarketDataStreamFaulted?.Invoke(this, args);
    }

    /// <summary>
    /// A per-call value wins; for example, null with a default of true resolves to true.
    /// </summary>
    private bool? _resolveEnableExtendedHours(bool? enableExtendedHours) =>
        enableExtendedHours ?? _defaultEnableExtendedHours;

    /// <summary>
    /// Keeps only the fields the duplicate check compares; a missing timestamp is stored as 0 to
    /// match how `_acceptSpotSnapshotLocked` reads incoming events.
    /// </summary>
    private readonly record struct SpotSnapshot(
        long Timestamp,
        bool HasBid,
        ulong Bid,
        bool HasAsk,
        ulong Ask)
    {
        public static SpotSnapshot Create(ProtoOASpotEvent spot) =>
            new(
                spot.HasTimestamp ? spot.Timestamp : 0,
                spot.HasBid,
                spot.Bid,
                spot.HasAsk,
                spot.Ask);

        /// <summary>
        /// A price is compared only when present on both sides. For example, two quotes that both
        /// lack a bid and carry ask 5 match, while a quote with a bid never matches one without.
        /// </summary>
        public bool Matches(ProtoOASpotEvent spot) =>
            HasBid == spot.HasBid
            && (!HasBid || Bid == spot.Bid)
            && HasAsk == spot.HasAsk
            && (!HasAsk || Ask == spot.Ask);
    }
}
