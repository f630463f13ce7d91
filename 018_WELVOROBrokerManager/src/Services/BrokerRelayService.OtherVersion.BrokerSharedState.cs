/*
 * Holds the state that the parts of the relay service share for one broker: single-holder
 * semaphores, two cancellation sources, a channel of upstream events, slots for reconcile and
 * reconnect tasks, event handler slots, spot-hold buffers and a per-symbol semaphore map. The
 * envelope type carried on that channel holds optional payloads, a target lease id and up to two
 * completion sources. The lease types record the depth each lease asks for per symbol, plus
 * per-symbol totals. The downstream gate is built with the owning service and this shared state,
 * and keeps its own lock over cached books. Storing a depth snapshot replaces the cached entry for
 * that symbol under that lock, then calls the publish step after the lock is released.
 */
using WELVORO.CTrader.Protobuf;
using WELVORO.CTrader.Serialization;
using WELVORO.CTrader.Transport;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.ExecutionEffects;
using WELVORO.Core.Signals;
using WELVORO.Alpaca;
using WELVORO.InteractiveBrokers;
using WELVORO.BrokerManager.Contracts;
using System.Collections.Concurrent;
using System.Buffers;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.BrokerManager.Licensing;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private sealed class BrokerSharedState
    {
        public object MutationDispatchRoot { get; } = new();
        /// <summary>
        /// Each of these semaphores starts with a count of one and has a maximum of one, so it
        /// admits one holder at a time; SemaphoreSlim is not reentrant, so a holder that waits on
        /// the same gate again will block itself.
        /// </summary>
        public SemaphoreSlim SubscriptionOperationGate { get; } = new(1, 1);
        public SemaphoreSlim ResizePolicyGate { get; } = new(1, 1);
        public SemaphoreSlim HistoricalDataOperationLock { get; } = new(1, 1);
        public SemaphoreSlim HistoricalDataOutstandingGate { get; } = new(1, 1);
        public CancellationTokenSource LifetimeCts { get; } = new();
        /// <summary>
        /// The two sources are independent, so cancelling one leaves tokens taken from the other
        /// uncancelled.
        /// </summary>
        public CancellationTokenSource MutationAuthorityCts { get; } = new();
        public Channel<UpstreamRelayEvent> UpstreamEvents { get; } = CreateUpstreamEventsChannel();
        public Task? UpstreamEventPumpTask { get; set; }
        public DateTime? LastHistoricalDataOperationStartedAtUtc { get; set; }
        public Task<ProtoOAReconcileRes>? InFlightReconcileTask { get; set; }
        public Task? InFlightReconcileRunnerTask { get; set; }
        public long ReconcileGeneration { get; set; }
        public long InFlightReconcileGeneration { get; set; }
        public EventHandler<ProtoOASpotEvent>? SpotHandler { get; set; }
        public EventHandler<ProtoOAExecutionEvent>? ExecutionHandler { get; set; }
        public EventHandler<ProtoOAOrderErrorEvent>? OrderErrorHandler { get; set; }
        public EventHandler<LiveBrokerMinuteBar>? MinuteBarHandler { get; set; }
        public EventHandler<LiveBrokerMarketDataFault>? MarketDataFaultHandler { get; set; }
        public EventHandler<LiveBrokerTransportLost>? TransportLostHandler { get; set; }
        public EventHandler<LiveBrokerSpotSubscriptionRestored>? SpotSubscriptionRestoredHandler { get; set; }
        public EventHandler<LiveBrokerAccountPosition>? AccountPositionChangedHandler { get; set; }
        public object UpstreamStateSync { get; } = new();
        public long UpstreamGeneration { get; set; }
        public bool UpstreamConnected { get; set; }
        public long ObservedUpstreamTransportGeneration { get; set; }
        public Task? UpstreamReconnectTask { get; set; }
        public DateTime? LastForcedUpstreamReconnectUtc { get; set; }
        public string? LastPermanentReconnectFailureMessage { get; set; }
        public object SpotHoldSync { get; } = new();
        /// <summary>
        /// A plain Dictionary is not thread-safe, unlike the ConcurrentDictionary below;
        /// SpotHoldSync is the lock object declared beside it.
        /// </summary>
        public Dictionary<long, SpotHoldState> SpotHolds { get; } = new();
        /// <summary>
        /// Maps a symbol id to its own semaphore, so each symbol id has a separate slot.
        /// </summary>
        public ConcurrentDictionary<long, SemaphoreSlim> SymbolUpstreamLocks { get; } = new();
    }

    private sealed class SpotHoldState
    {
        public int Count { get; set; }
        /// <summary>
        /// A plain List with no lock of its own.
        /// </summary>
        public List<ProtoOASpotEvent> Buffered { get; } = new();
    }

    private sealed class UpstreamRelayEvent
    {
        public ProtoOASpotEvent? Spot { get; init; }
        public ProtoOAExecutionEvent? Execution { get; init; }
        public LiveBrokerExecutionInventoryAdjustment? InventoryAdjustment { get; init; }
        public LiveBrokerProtectionOrdersPayload? ProtectionOrders { get; init; }
        public ProtoOAOrderErrorEvent? OrderError { get; init; }
        public LiveBrokerAccountPositionDto? AccountPosition { get; init; }
        public LiveBrokerMinuteBar? MinuteBar { get; init; }
        public LiveBrokerMarketDataFault? Fault { get; init; }
        public LiveBrokerSpotSubscriptionRestoredEvent? SpotSubscriptionRestored { get; init; }
        public LiveBrokerTransportStateEvent? TransportState { get; init; }
        public string? TargetLeaseId { get; init; }
        public TaskCompletionSource? DeliveryBarrier { get; init; }
        public TaskCompletionSource? AlpacaMarketDataConfirmation { get; init; }
        /// <summary>
        /// Prefers DeliveryBarrier: when both sources are set, this returns the barrier and the
        /// confirmation is not reachable through it.
        /// </summary>
        public TaskCompletionSource? Completion => DeliveryBarrier ?? AlpacaMarketDataConfirmation;
        public bool BlocksMutationAuthority { get; init; }

        /// <summary>
        /// Checks fields in a fixed order and returns the first non-null one, so an event carrying
        /// both Spot and Execution reports "Spot"; InventoryAdjustment and ProtectionOrders are
        /// never checked, so an event holding only one of those and no completion source reports
        /// "Unknown".
        /// </summary>
        public string Describe()
        {
            if (Spot != null) return "Spot";
            if (Execution != null) return "Execution";
            if (OrderError != null) return "OrderError";
            if (AccountPosition != null) return "AccountPosition";
            if (MinuteBar != null) return "MinuteBar";
            if (Fault != null) return "MarketDataFault";
            if (SpotSubscriptionRestored != null) return "SpotSubscriptionRestored";
            if (TransportState != null) return "TransportState";
            if (AlpacaMarketDataConfirmation != null) return "AlpacaMarketDataConfirmation";
            if (DeliveryBarrier != null) return "BarrierOnly";
            return "Unknown";
        }
    }

    private sealed class DownstreamClientSessionState
    {
        public required string LeaseId { get; init; }
        /// <summary>
        /// Unlike LeaseId, this can be reassigned after construction.
        /// </summary>
        public required string SharedKey { get; set; }
        public required BrokerRelayClientSession Session { get; init; }
        public bool MarketDataOnly { get; init; }
    }

    /// <summary>
    /// A record struct compares by value, so two requests with equal Levels and OrdersPerLevel are
    /// equal.
    /// </summary>
    private readonly record struct LeaseDepthRequest(int Levels, int OrdersPerLevel);

    private sealed class ResourceOwnership
    {
        public int LeaseCount { get; set; }
        public int UpstreamRefs { get; set; }
        public int Levels { get; set; }
        public int OrdersPerLevel { get; set; }
        /// <summary>
        /// Copies the four counters into a new instance, so later changes to this one do not show
        /// in the copy.
        /// </summary>
        public ResourceOwnership Snapshot() => new() { LeaseCount = LeaseCount, UpstreamRefs = UpstreamRefs, Levels = Levels, OrdersPerLevel = OrdersPerLevel };
    }

    private sealed class LeaseOwnership
    {
        /// <summary>
        /// Ordinal comparison means lease ids that differ only in letter case are separate keys.
        /// </summary>
        public Dictionary<string, Dictionary<long, LeaseDepthRequest>> ByLease { get; } = new(StringComparer.Ordinal);
        public Dictionary<long, ResourceOwnership> Symbols { get; } = new();
    }

    private sealed partial class DownstreamConnectionGate
    {
        private readonly BrokerRelayService owner;
        private readonly BrokerSharedState shared;
        private CancellationTokenSource? cts;
        private int connectionCount;
        /// <summary>
        /// Stored as an int and read with Volatile.Read rather than as a bool.
        /// </summary>
        private int disposed;
        private readonly object sync = new();
        private readonly Dictionary<string, AccountIdentity> accounts = new(StringComparer.Ordinal);
        private Dictionary<long, DepthSnapshot> depthBooks = new();
        private Dictionary<long, MarketByOrderSnapshot> marketByOrderBooks = new();
        private Dictionary<long, List<TradePrint>> tradePrints = new();

        public DownstreamConnectionGate(BrokerRelayService owner, BrokerSharedState shared)
        {
            this.owner = owner;
            this.shared = shared;
        }

        public void StoreDepthSnapshot(DepthSnapshot? snapshot)
        {
            // Snapshots that are null or have a symbol id of zero or less are dropped silently.
            if (snapshot == null || snapshot.SymbolId <= 0) return;
            // The volatile read returns the latest value written by any thread; the check runs
            // before the lock is taken.
            if (Volatile.Read(ref disposed) != 0) return;
            var lockTaken = false;
            try
            {
                // Passing lockTaken by ref lets the finally block release the monitor only if it
                // was acquired, as a lock statement does.
                Monitor.Enter(sync, ref lockTaken);
                // Last write wins: a newer snapshot for the same symbol replaces the old one.
                depthBooks[snapshot.SymbolId] = snapshot;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(sync);
            }
            // Called after the monitor is released, so the publish step does not run while sync is
            // held.
            PublishExactSnapshotIfConnected();
        }
    }
}
