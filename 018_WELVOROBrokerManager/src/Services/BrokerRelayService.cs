/*
 * Holds the relay's shared state (connections, leases, client sessions and upstream pacing
 * records) and builds the read-only metrics and client views that the monitor reports. The
 * constructor starts a timer that calls SweepStaleSessions every sweep interval for the service's
 * lifetime. CreateSession only wraps a socket in a new session, so it refuses to work once the
 * service is disposed. The two monitor snapshots walk from each client session's lease ids to the
 * lease, then by the lease's shared key to the connection. A connection's lock is held only while
 * its per-lease subscription maps are read.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Buffers;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api.Connect;
using WELVORO.Core;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace WELVORO.BrokerManager.Services {
    public sealed partial class BrokerRelayService : IDisposable {
        internal const string UpstreamReplacedReason = "BROKER_RELAY_UPSTREAM_REPLACED";
        private const int SessionQueueCapacity = 128;
        private const int EventQueueCapacity = 4096;
        private const int OwnerWriterBurst = 2;
        private static readonly TimeSpan UpstreamAccountOpeningAdmissionDelay = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan UpstreamAccountOpeningFailureWindow = TimeSpan.FromSeconds(3);
        private const int AccountOpeningAdmissionMaximumAttempts = 4;
        private const long UpstreamOwnershipFloorExclusive = 604_800_000L;
        private const int MaximumUpstreamLedgerAdvance = 2_000_000;
        private const int UpstreamAccountLoginMaxAttempts = 4;
        private static readonly TimeSpan UpstreamAccountLoginRetryDelay = TimeSpan.FromMilliseconds(100);
        private const int DefaultMaximumTotalCachedContinuationTicks = 8_000_000;
        private static readonly TimeSpan DefaultTickMemoryWaitTimeout = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan KeepAliveInitialDelay = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan StaleSessionSweepInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan InactivePreAuthRelayTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DefaultUpstreamReconnectInitialDelay = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan DefaultUpstreamReconnectMaxDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DefaultUpstreamReconnectPermanentFailureDelay = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan CTraderGlobalPacingInterval = TimeSpan.FromMilliseconds(50);
        private static readonly TimeSpan CTraderAccountPacingInterval = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan CTraderLoginPacingInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// These are static readonly with no initializer, so only a static constructor of this
        /// class can assign them.
        /// </summary>
        private static readonly HashSet<string> MutatingMessageTypes;
        private static readonly HashSet<string> QueryMessageTypes;
        private static readonly HashSet<string> SubscriptionMessageTypes;
        private static readonly HashSet<string> TerminalMessageTypes;
        /// <summary>
        /// Case-insensitive match of an access_token or refresh_token pair with an optional leading
        /// semicolon. The lazy value ends before a semicolon that starts another key of digits and
        /// letters followed by '=', or at the end of the text. Example: in
        /// "a=1;access_token=xyz;b=2" it matches ";access_token=xyz" and leaves ";b=2".
        /// </summary>
        private static readonly Regex SecretTokenPattern =
            new(@"(;?)(access_token|refresh_token)=(.+?)((?=;[\dA-z]+=)|$)", RegexOptions.IgnoreCase);
        internal static readonly TimeSpan KeepAliveProbeTimeout = TimeSpan.FromSeconds(10);
        internal const int RelayMessageBudget = 20000;
        private const int MaxRequestFrameBytes = 1044480;
        /// <summary>
        /// Static, so one sequence is shared by every instance of the service in the process.
        /// </summary>
        private static long sessionSequence;

        /// <summary>
        /// The clock and the delay are swappable, so admission pacing can run on a substitute time
        /// source. They default to DateTime.UtcNow and Task.Delay.
        /// </summary>
        internal Func<DateTime> CTraderAdmissionUtcNow { get; set; } = () => DateTime.UtcNow;
        internal Func<TimeSpan, CancellationToken, Task> CTraderAdmissionDelay { get; set; } = Task.Delay;
        /// <summary>
        /// These hooks are null unless assigned, and nothing in this part invokes them.
        /// </summary>
        internal Func<string, Task>? BeforeMutationDispatchForTesting { get; set; }
        internal Func<string, string, Task>? BeforeOrderedEventSendForTesting { get; set; }
        internal Func<Task>? AfterConnectSnapshotForTesting { get; set; }
        internal Action<Exception, bool, TimeSpan>? UpstreamReconnectAttemptFailedForTesting { get; set; }
        /// <summary>
        /// These settable values start from the private defaults declared above.
        /// </summary>
        internal TimeSpan UpstreamReconnectInitialDelay { get; set; } = DefaultUpstreamReconnectInitialDelay;
        internal TimeSpan UpstreamReconnectMaxDelay { get; set; } = DefaultUpstreamReconnectMaxDelay;
        internal TimeSpan UpstreamReconnectPermanentFailureDelay { get; set; } = DefaultUpstreamReconnectPermanentFailureDelay;
        internal int MaximumTotalCachedContinuationTicks { get; set; } = DefaultMaximumTotalCachedContinuationTicks;
        internal TimeSpan TickMemoryWaitTimeout { get; set; } = DefaultTickMemoryWaitTimeout;

        /// <summary>
        /// Keys use ordinal comparison, so shared keys and ids match case-sensitively and byte for
        /// byte. The monitor snapshot looks connections up here by a lease's SharedKey.
        /// </summary>
        private readonly ConcurrentDictionary<string, SharedBrokerConnection> connections =
            new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, LeaseContext> leases =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Used as a concurrent set: the byte value carries nothing, and only Count is read here as
        /// the connected relay client total.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> connectedClientIds =
            new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, BrokerRelayClientSession> clients =
            new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, ActiveLeaseNotice> activeLeaseNotices =
            new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<long, byte> deliveredOutboundContinuations = new();
        private readonly ConcurrentDictionary<string, SemaphoreSlim> replacementLocks =
            new(StringComparer.Ordinal);
        private readonly object reconnectStateLock = new();
        /// <summary>
        /// Unlike the concurrent maps, this is a plain Dictionary and is not safe on its own
        /// against concurrent writers.
        /// </summary>
        private readonly Dictionary<string, UpstreamReconnectState> reconnectStates =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Starts with four permits, so at most four callers hold it at once.
        /// </summary>
        private readonly SemaphoreSlim connectAttemptLimiter = new(4);
        private readonly object cTraderPacingLock = new();
        private readonly Dictionary<string, (long, CTraderConnectException)> cTraderAdmissionFailures =
            new(StringComparer.Ordinal);

        private readonly IRelayUpstreamClientFactory upstreamFactory;
        private readonly RelayMonitorService? relayMonitor;
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger<BrokerRelayService> logger;
        private readonly Timer sweepTimer;
        /// <summary>
        /// Captured once when the instance is created, and returned unchanged by StartedAtUtc.
        /// </summary>
        private readonly DateTime startedAtUtc = DateTime.UtcNow;
        private int disposedState;
        private static readonly TimeSpan reconnectHealthyDuration = TimeSpan.FromMinutes(2);
        private DateTime lastGlobalCTraderCommandAt = DateTime.MinValue;
        private long monitorMessageCounter;
        private bool disposed;

        public BrokerRelayService(
            IRelayUpstreamClientFactory upstreamFactory,
            ILoggerFactory loggerFactory,
            ILogger<BrokerRelayService> logger,
            RelayMonitorService? relayMonitorService = null) {
            this.upstreamFactory = upstreamFactory;
            relayMonitor = relayMonitorService;
            this.loggerFactory = loggerFactory;
            this.logger = logger;
            // The static lambda captures nothing, and the instance is passed as the timer state.
            // The first sweep fires one interval after construction and repeats at that period on
            // a thread-pool thread.
            sweepTimer = new Timer(
                static state => ((BrokerRelayService)state!).SweepStaleSessions(),
                this,
                StaleSessionSweepInterval,
                StaleSessionSweepInterval);
        }

        /// <summary>
        /// Deserializes the payload, then validates it. An InvalidDataException from Validate
        /// becomes an InvalidOperationException whose message combines name and the validation
        /// text; the original exception is not attached as inner. Other exceptions pass through
        /// unchanged.
        /// </summary>
        private static LiveBrokerEquityHistoryRequest ParseEquityHistoryRequest(JsonNode payload, string name) {
            var request = DeserializePayload<LiveBrokerEquityHistoryRequest>(payload, name);
            try {
                request.Validate();
            } catch (InvalidDataException error) {
                throw new InvalidOperationException("" + name + "" + error.Message);
            }
            return request;
        }

        public BrokerRelayClientSession CreateSession(WebSocket socket) {
            // Once disposed is set, every later call throws ObjectDisposedException instead of
            // creating a session.
            ObjectDisposedException.ThrowIf(disposed, this);
            // Each session gets its own logger. The session is not added to clients here.
            return new BrokerRelayClientSession(socket, loggerFactory.CreateLogger<BrokerRelayClientSession>());
        }

        public DateTime StartedAtUtc => startedAtUtc;

        public ValueTuple<int, int> GetMetrics() {
            // Item1 is the shared connection count and Item2 the lease count. They are two
            // separate reads, so under concurrent changes they need not describe the same moment.
            return new ValueTuple<int, int>(connections.Count, leases.Count);
        }

        public RelayMonitorMetricsSnapshot GetMonitorMetricsSnapshot() {
            // Copying the values to an array fixes the set of sessions, so both sums run over the
            // same sessions.
            var sessions = clients.Values.ToArray();
            var messagesPerSecond = sessions.Sum(x => x.Received.PerSecond() + x.Sent.PerSecond());
            var queueDepth = sessions.Sum(x => x.PendingSends);
            // Queue depth is the pending sends across sessions plus the buffered upstream events
            // of each connection whose channel reader can count. Example: sessions with 3 and 5
            // pending sends and one countable channel holding 10 events give 18.
            foreach (SharedBrokerConnection connection in connections.Values)
                if (connection.UpstreamEvents.Reader.CanCount)
                    queueDepth += connection.UpstreamEvents.Reader.Count;
            var monitorMetricsSnapshot = new RelayMonitorMetricsSnapshot {
                ActiveSharedConnections = connections.Count,
                ActiveLeases = leases.Count,
                ConnectedRelayClients = connectedClientIds.Count,
                ConnectedMonitorClients = relayMonitor?.ConnectedMonitorClients ?? 0,
                MessagesPerSecond = Math.Round(messagesPerSecond, 2),
                QueueDepth = queueDepth,
                StartedAtUtc = StartedAtUtc
            };

            return monitorMetricsSnapshot;
        }

        public List<RelayMonitorClientInfo> GetMonitorClientsSnapshot() {
            var result = new List<RelayMonitorClientInfo>();
            // Clients are listed oldest connection first.
            foreach (BrokerRelayClientSession session in clients.Values.OrderBy(x => x.ConnectedAtUtc)) {
                var leaseInfos = new List<RelayMonitorLeaseInfo>();
                var leaseIds = session.GetLeaseIdsSnapshot();
                foreach (var leaseId in leaseIds) {
                    // A lease removed after the id snapshot was taken is skipped, not reported.
                    if (!leases.TryGetValue(leaseId, out var lease)) continue;
                    var sharedKey = lease.SharedKey;
                    // If the lease's shared connection is gone, the lease is still listed, with
                    // only its id and key.
                    if (!connections.TryGetValue(sharedKey, out var connection)) {
                        leaseInfos.Add(new RelayMonitorLeaseInfo {
                            LeaseId = leaseId,
                            SharedKey = sharedKey
                        });
                        continue;
                    }

                    int symbolCount;
                    int minuteBarCount;
                    // The lock on SyncRoot keeps the two per-lease maps from changing while both
                    // counts are read. A lease with no entry in a map counts as zero.
                    lock (connection.SyncRoot) {
                        symbolCount = connection.SymbolSubscriptionsByLease.TryGetValue(leaseId, out var symbols)
                            ? symbols.Count
                            : 0;
                        minuteBarCount = connection.MinuteBarSubscriptionsByLease.TryGetValue(leaseId, out var bars)
                            ? bars.Count
                            : 0;
                    }

                    LiveBrokerConnectRequest request = connection.ConnectRequest;
                    leaseInfos.Add(new RelayMonitorLeaseInfo {
                        LeaseId = leaseId,
                        SharedKey = sharedKey,
                        ProviderId = request.ProviderId,
                        AccountId = request.AccountId,
                        IsDemo = request.IsDemo,
                        MarketDataOnly = request.MarketDataOnly,
                        SymbolSubscriptions = symbolCount,
                        MinuteBarSubscriptions = minuteBarCount
                    });
                }

                result.Add(new RelayMonitorClientInfo {
                    ConnectionId = session.ConnectionId,
                    ConnectedAtUtc = session.ConnectedAtUtc,
                    Leases = leaseInfos,
                    SymbolSubscriptions = leaseInfos.Sum(x => x.SymbolSubscriptions),
                    MinuteBarSubscriptions = leaseInfos.Sum(x => x.MinuteBarSubscriptions),
                    PendingRequests = session.PendingRequests,
                    QueueDepth = session.PendingSends,
                    MessagesReceived = session.Received.Total,
                    MessagesSent = session.Sent.Total,
                    MessagesPerSecond = Math.Round(session.Received.PerSecond() + session.Sent.PerSecond(), 2)
                });
            }

            return result;
        }
    }
}
