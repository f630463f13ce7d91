/*
 * Defines the relay's per-upstream state types and a few helpers around them. PublishWindow
 * carries publish counters that callers lock through its SyncRoot. SharedUpstream owns a bounded
 * ingest channel, gates, lifetime tokens and per-lease subscription maps. Two disposable handles
 * each run their release exactly once, and TickHistoryCursor holds fixed query bounds plus a
 * movable read position. The helpers take a lock-protected snapshot of market-data subscribers and
 * pull a cloned "data" node out of broker command responses.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// The counters are plain mutable properties with no locking of their own, so readers and
    /// writers must coordinate through SyncRoot.
    /// </summary>
    private sealed class PublishWindow
    {
        public object SyncRoot { get; } = new();

        /// <summary>
        /// Starting at DateTime.MinValue means any elapsed-time comparison against the current time
        /// sees a very large gap until the first window is set.
        /// </summary>
        public DateTime WindowStartUtc { get; set; } = DateTime.MinValue;
        public DateTime LastPublishedUtc { get; set; } = DateTime.MinValue;
        public int PendingCount { get; set; }
        public int PendingTargetLeaseTotal { get; set; }
        public long PendingPayloadBytes { get; set; }
    }

    private sealed partial class SharedUpstream
    {
        private readonly Channel<IngestItem> _ingestChannel;
        private Task? _ingestTask;
        public int IngestTaskAugmentStarted;
        public int SubscriptionWorkerStarted;
        private DateTime? _liveVerifiedAtUtc;
        private Task<ProtoOAReconcileRes>? _liveVerificationTask;
        private Task? _starterTask;
        private long _protectOnLifecycleGeneration;
        private long _marketDataLifecycleGeneration;
        private EventHandler<ProtoOASpotEvent>? _spotHandler;
        private EventHandler<ProtoOAExecutionEvent>? _executionHandler;
        private EventHandler<ProtoOAOrderErrorEvent>? _orderErrorHandler;
        private EventHandler<LiveBrokerMinuteBar>? _minuteBarHandler;
        private EventHandler<LiveBrokerMarketDataFault>? _marketDataFaultHandler;
        private EventHandler<LiveBrokerTransportLost>? _transportLostHandler;
        private EventHandler<LiveBrokerSpotSubscriptionRestored>? _spotSubscriptionRestoredHandler;
        private EventHandler<LiveBrokerAccountPosition>? _accountPositionChangedHandler;
        public int LastSpotDiagnosticLogTick;
        public int LastMarketDepthFaultLogTick;
        public int LastMarketByOrderFaultLogTick;
        public int LastTradePrintFaultLogTick;
        private readonly object _metricsSyncRoot = new();
        private long _spotCount;
        private bool _acceptingSpots = true;
        private long _droppedSpotCount;
        public int TransportRecoveryActive;
        private Task? _transportRecoveryTask;
        private DateTime? _lastTransportRecoveryRequestedAtUtc;
        private string? _lastDisconnectReason;
        private readonly object _starterSyncRoot = new();
        /// <summary>
        /// Each of these 1,1 semaphores works as an async mutex, so only one caller holds it at a
        /// time and waiters can await instead of blocking a thread.
        /// </summary>
        private readonly SemaphoreSlim _connectGate = new(1, 1);
        private readonly SemaphoreSlim _subscriptionQuiesceGate = new(1, 1);
        private readonly SemaphoreSlim _upstreamOperationGate = new(1, 1);
        /// <summary>
        /// A 4,4 semaphore lets up to four fanout operations run at once; a fifth waits until one
        /// releases.
        /// </summary>
        private readonly SemaphoreSlim _marketDataFanoutGate = new(4, 4);
        /// <summary>
        /// There are two separate sources, so the starter's cancellation can be signalled without
        /// cancelling the upstream's overall lifetime token.
        /// </summary>
        private readonly CancellationTokenSource _upstreamLifetimeCts = new();
        private readonly CancellationTokenSource _starterCancellationCts = new();
        private readonly object _symbolStateSyncRoot = new();
        private readonly Dictionary<long, SymbolState> _symbolStates = new();
        /// <summary>
        /// Per-symbol gates sit in a ConcurrentDictionary so they can be looked up or added without
        /// taking _symbolStateSyncRoot.
        /// </summary>
        private readonly ConcurrentDictionary<long, SemaphoreSlim> _symbolGates = new();

        public SharedUpstream(
            string key,
            IRelayUpstreamClient brokerClient,
            LiveBrokerConnectRequest connectRequest,
            long upstreamGeneration = 1L)
        {
            Key = key;
            BrokerClient = brokerClient;
            ConnectRequest = connectRequest;
            UpstreamGeneration = upstreamGeneration;
            // Wait mode makes writers await when 4096 items are queued, so producers are slowed
            // down rather than items being dropped. SingleReader allows only one consumer, while
            // SingleWriter false permits concurrent producers. With synchronous continuations off,
            // the reader's continuation does not run inline on a writer's thread.
            _ingestChannel = Channel.CreateBounded<IngestItem>(
                new BoundedChannelOptions(4096)
                {
                    SingleReader = true,
                    SingleWriter = false,
                    FullMode = BoundedChannelFullMode.Wait,
                    AllowSynchronousContinuations = false
                });
        }

        public string Key { get; }
        public IRelayUpstreamClient BrokerClient { get; }
        public LiveBrokerConnectRequest ConnectRequest { get; }
        /// <summary>
        /// Lease ids are compared ordinally, so ids that differ only in letter case count as
        /// distinct leases.
        /// </summary>
        public HashSet<string> LeaseIds { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, HashSet<long>> SymbolSubscriptionsByLease { get; } = new(StringComparer.Ordinal);
        public Dictionary<long, int> SymbolSubscriberCounts { get; } = [];
        public ConcurrentDictionary<long, byte> TrackedProtectionOrderSymbolIds { get; } = new();
        public Dictionary<string, HashSet<long>> MinuteBarSubscriptionsByLease { get; } = new(StringComparer.Ordinal);
        public Dictionary<long, int> MinuteBarSubscriberCounts { get; } = [];
        public MarketDataStreamState DepthSubscriptions { get; } = new();
        public MarketDataStreamState MarketByOrderSubscriptions { get; } = new();
        public MarketDataStreamState TradePrintSubscriptions { get; } = new();
        public MarketDataFanoutState? MarketDataFanout { get; set; }
        public EventHandler<DepthSnapshot>? DepthHandler { get; set; }
        public EventHandler<MarketByOrderSnapshot>? MarketByOrderHandler { get; set; }
        public EventHandler<TradePrintBatch>? TradePrintHandler { get; set; }
        public object SyncRoot { get; } = new();
    }

    /// <summary>
    /// Holds the exact symbol list passed at creation, so disposing it releases those symbols on
    /// the same SharedUpstream.
    /// </summary>
    private sealed class SymbolSubscriptionRelease : IDisposable
    {
        private readonly BrokerRelayService _owner;
        private readonly SharedUpstream _shared;
        private readonly IReadOnlyCollection<long> _symbolIds;
        private int _disposed;

        public SymbolSubscriptionRelease(BrokerRelayService owner, SharedUpstream shared, IReadOnlyCollection<long> symbolIds)
        {
            _owner = owner;
            _shared = shared;
            _symbolIds = symbolIds;
        }

        public void Dispose()
        {
            // Exchange returns the previous flag value. The first Dispose sees 0 and releases,
            // while a repeated or concurrent Dispose sees 1 and does nothing, so reference counts
            // are never decremented twice.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _owner.ReleaseSymbolSubscriptions(_shared, _symbolIds);
        }
    }

    private sealed class AcquiredGatesRelease : IDisposable
    {
        private readonly List<SemaphoreSlim> _acquired;
        private int _disposed;

        public AcquiredGatesRelease(List<SemaphoreSlim> acquired)
        {
            _acquired = acquired;
        }

        public void Dispose()
        {
            // The same once-only flag keeps the acquired semaphores from being released twice,
            // which would push their counts above the intended limit.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Release(_acquired);
        }
    }

    private sealed class TickHistoryCursor
    {
        public required string LeaseId { get; init; }
        public required long SymbolId { get; init; }
        public required int QuoteType { get; init; }
        public required long FromTimestamp { get; init; }
        public required long ToTimestamp { get; init; }
        public required int PageSize { get; init; }
        public required (long Low, long High)[] Ticks { get; init; }
        /// <summary>
        /// Unlike the init-only query bounds, the expiry and NextIndex can be changed after
        /// creation, so a cursor can be extended and advanced while its query stays fixed.
        /// </summary>
        public required DateTime ExpiresAtUtc { get; set; }
        public int NextIndex { get; set; }
    }

    private static List<(string LeaseId, MarketDataSubscription Subscription)> SnapshotMarketDataSubscriptions(
        SharedUpstream shared,
        RelayMarketDataKind kind,
        long symbolId)
    {
        var state = GetMarketDataState(shared, kind);
        var snapshot = new List<(string LeaseId, MarketDataSubscription Subscription)>();
        // Reading ByLease under shared.SyncRoot keeps iteration consistent with writers that use
        // the same lock. The copy lets callers work outside the lock. If no lease has the symbol,
        // the result is an empty list.
        lock (shared.SyncRoot)
        {
            foreach (var (leaseId, symbolIds) in state.ByLease)
                if (symbolIds.TryGetValue(symbolId, out var subscription))
                    snapshot.Add((leaseId, subscription));
        }
        return snapshot;
    }

    private async Task<JsonNode?> SendCTraderCommandAsync(
        BrokerRelayClientSession session,
        string command,
        JsonNode? data,
        CancellationToken cancellationToken)
    {
        var response = await SendCTraderCommandResponseAsync(session, command, data, cancellationToken);
        // A null response yields null. Otherwise the "data" member is passed to CloneJsonNode, so
        // the returned node is not tied to the response tree (a JsonNode can have only one
        // parent).
        return response is null ? null : CloneJsonNode(response["data"]);
    }

    /// <summary>
    /// The response is indexed directly and "data" is deep-cloned. The ?. operator returns null
    /// when the response has no "data" member.
    /// </summary>
    private async Task<JsonNode?> SendCTraderOrphanStopCommandAsync(
        BrokerRelayClientSession session,
        string command,
        JsonNode? data,
        CancellationToken cancellationToken) =>
        (await SendCTraderOrphanStopCommandResponseAsync(
            session,
            command,
            data,
            cancellationToken))["data"]?.DeepClone();
}
