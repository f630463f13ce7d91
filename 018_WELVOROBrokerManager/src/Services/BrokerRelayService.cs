using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Buffers;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MatchTrader;
using WELVORO.CTrader.Api.Connect;
using WELVORO.CTrader.Api.Messages;
using WELVORO.CTrader.Api.Protocols;
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Core.Models.MatchTrader;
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
        private static readonly HashSet<string> MutatingMessageTypes;
        private static readonly HashSet<string> QueryMessageTypes;
        private static readonly HashSet<string> SubscriptionMessageTypes;
        private static readonly HashSet<string> TerminalMessageTypes;
        private static readonly Regex SecretTokenPattern =
            new(@"(;?)(access_token|refresh_token)=(.+?)((?=;[\dA-z]+=)|$)", RegexOptions.IgnoreCase);
        internal static readonly TimeSpan KeepAliveProbeTimeout = TimeSpan.FromSeconds(10);
        internal const int RelayMessageBudget = 20000;
        private const int MaxRequestFrameBytes = 1044480;
        private static long sessionSequence;

        internal Func<DateTime> CTraderAdmissionUtcNow { get; set; } = () => DateTime.UtcNow;
        internal Func<TimeSpan, CancellationToken, Task> CTraderAdmissionDelay { get; set; } = Task.Delay;
        internal Func<string, Task>? BeforeMutationDispatchForTesting { get; set; }
        internal Func<string, string, Task>? BeforeOrderedEventSendForTesting { get; set; }
        internal Func<Task>? AfterConnectSnapshotForTesting { get; set; }
        internal Action<Exception, bool, TimeSpan>? UpstreamReconnectAttemptFailedForTesting { get; set; }
        internal TimeSpan UpstreamReconnectInitialDelay { get; set; } = DefaultUpstreamReconnectInitialDelay;
        internal TimeSpan UpstreamReconnectMaxDelay { get; set; } = DefaultUpstreamReconnectMaxDelay;
        internal TimeSpan UpstreamReconnectPermanentFailureDelay { get; set; } = DefaultUpstreamReconnectPermanentFailureDelay;
        internal int MaximumTotalCachedContinuationTicks { get; set; } = DefaultMaximumTotalCachedContinuationTicks;
        internal TimeSpan TickMemoryWaitTimeout { get; set; } = DefaultTickMemoryWaitTimeout;

        private readonly ConcurrentDictionary<string, SharedBrokerConnection> connections =
            new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, LeaseContext> leases =
            new(StringComparer.Ordinal);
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
        private readonly Dictionary<string, UpstreamReconnectState> reconnectStates =
            new(StringComparer.Ordinal);
        private readonly SemaphoreSlim connectAttemptLimiter = new(4);
        private readonly object cTraderPacingLock = new();
        private readonly Dictionary<string, (long, CTraderConnectException)> cTraderAdmissionFailures =
            new(StringComparer.Ordinal);

        private readonly IRelayUpstreamClientFactory upstreamFactory;
        private readonly RelayMonitorService? relayMonitor;
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger<BrokerRelayService> logger;
        private readonly Timer sweepTimer;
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
            sweepTimer = new Timer(
                static state => ((BrokerRelayService)state!).SweepStaleSessions(),
                this,
                StaleSessionSweepInterval,
                StaleSessionSweepInterval);
        }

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
            ObjectDisposedException.ThrowIf(disposed, this);
            return new BrokerRelayClientSession(socket, loggerFactory.CreateLogger<BrokerRelayClientSession>());
        }

        public DateTime StartedAtUtc => startedAtUtc;


        public async Task RunSessionAsync(BrokerRelayClientSession session, CancellationToken cancellationToken) {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                session.CancellationToken);
            Task? writer = null;
            using var keepAlive = new PeriodicTimer(KeepAliveInterval);
            using var staleSweep = new PeriodicTimer(StaleSessionSweepInterval);
            var keepAliveTask = RunSessionKeepAliveAsync(session, keepAlive, linked.Token);
            var staleSweepTask = RunStalePreAuthSweepAsync(session, staleSweep, linked.Token);
            try {
                writer = Task.Run(() => WriteAsync(session, linked.Token), CancellationToken.None);
                var frameBuffer = new byte[64 * 1024];
                while (!linked.Token.IsCancellationRequested && session.State != ClientSessionState.Closed) {
                    var received = await session.WebSocket.ReceiveAsync(frameBuffer.AsMemory(), linked.Token);
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    var message = new ArrayBufferWriter<byte>();
                    message.Write(frameBuffer.AsSpan(0, received.Count));
                    while (!received.EndOfMessage) {
                        received = await session.WebSocket.ReceiveAsync(frameBuffer.AsMemory(), linked.Token);
                        if (received.MessageType == WebSocketMessageType.Close) throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "Relay WebSocket closed with an incomplete message");
                        message.Write(frameBuffer.AsSpan(0, received.Count));
                    }
                    try {
                        if (!TryParseWsRequest(message.WrittenMemory, out var request, out var parseError))
                            throw new JsonException(parseError ?? "Invalid relay request envelope");
                        if (request.MessageType == LiveBrokerWsMessageType.ApplicationRequest) {
                            System.Threading.Interlocked.Exchange(
                                ref session.InactiveSinceTicks,
                                DateTime.UtcNow.Ticks);
                            _ = await HandleApplicationRequestCoreAsync(
                                session,
                                request,
                                linked.Token,
                                false,
                                "Authenticate first.");
                        } else await HandleRequestAsync(session, request, linked.Token);
                    } catch (JsonException jex) {
                        logger.LogWarning(jex, "Broker relay received an invalid request envelope.");
                        break;
                    } catch (Exception ex) when (!linked.Token.IsCancellationRequested) {
                        logger.LogWarning(ex, "Broker relay request handling failed.");
                    }
                }
            } finally {
                await linked.CancelAsync();
                keepAlive.Dispose();
                staleSweep.Dispose();
                session.RequestClose();
                await DeactivateSessionAsync(session, session.LeaseIds.Count > 0);
                if (writer is not null)
                    try {
                        await writer;
                    } catch (OperationCanceledException error) when (
                        error.CancellationToken == linked.Token || error.CancellationToken == session.CancellationToken) {
                    } catch (OperationCanceledException error) when (cancellationToken.IsCancellationRequested && error.CancellationToken == cancellationToken) {
                    } catch (OperationCanceledException) when (linked.IsCancellationRequested) {
                    } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (ObjectDisposedException) when (disposed) {
                    } catch (Exception error) {
                        session.RaiseDisconnect(error);
                        throw;
                    }
                try {
                    await keepAliveTask;
                } catch (OperationCanceledException error) when (
                    error.CancellationToken == linked.Token || error.CancellationToken == session.CancellationToken) {
                } catch (OperationCanceledException error) when (cancellationToken.IsCancellationRequested && error.CancellationToken == cancellationToken) {
                } catch (OperationCanceledException) when (linked.IsCancellationRequested) {
                } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                } catch (OperationCanceledException) {
                    throw;
                } catch (ObjectDisposedException) when (disposed) {
                } catch (Exception error) {
                    logger.LogWarning(error, "Broker relay keepalive loop failed.");
                }
                try {
                    await staleSweepTask;
                } catch (OperationCanceledException error) when (
                    error.CancellationToken == linked.Token || error.CancellationToken == session.CancellationToken) {
                } catch (OperationCanceledException error) when (cancellationToken.IsCancellationRequested && error.CancellationToken == cancellationToken) {
                } catch (OperationCanceledException) when (linked.IsCancellationRequested) {
                } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                } catch (OperationCanceledException) {
                    throw;
                } catch (ObjectDisposedException) when (disposed) {
                } catch (Exception error) {
                    logger.LogWarning(error, "Broker relay stale-session sweep loop failed.");
                }
            }

            async Task WriteAsync(BrokerRelayClientSession target, CancellationToken token) {
                var envelope = new LiveBrokerWsResponse {
                    MessageType = LiveBrokerWsMessageType.IntegrityGapResync,
                    Error = "Relay removed inactive connected broker; reconnect to resync"
                };
                try {
                    while (await target.Outbox.Reader.WaitToReadAsync(token)) {
                        LiveBrokerWsResponse? excludedEnvelope = null;
                        while (target.Outbox.Reader.TryRead(out var outgoing)) {
                            (outgoing, excludedEnvelope) = Transform(target, outgoing);
                            await WriteOutboundAsync(target, outgoing, token);
                        }
                        if (excludedEnvelope is not null) await WriteOutboundAsync(target, excludedEnvelope, token);
                        if (target.Outbox.Reader.Completion.IsCompleted) break;
                    }
                } catch (ChannelClosedException error) when (token.IsCancellationRequested) {
                    logger.LogDebug(error, "Broker relay session outbox closed during cancellation.");
                } catch (Exception error) {
                    Count(true);
                    target.RaiseDisconnect(error);
                    AppendRelayMonitorAudit(target, "WsPublish", correlationId: "");
                    var cancelledLeaseIds = target.CancelLeaseSendsAndCloseLeaseIdsSnapshot();
                    if (target.IsLive) {
                        await DisposeForcedAsync(target, "Close", error);
                        await DisposeRelayAsync(target);
                        if (cancelledLeaseIds.Length == 0)
                        {
                            var closedEnvelope = new LiveBrokerWsResponse {
                                MessageType = LiveBrokerWsMessageType.RelayConnectionClosed,
                                Reason = error is PreLeaseTerminalGapException gap
                                    ? gap.DeterministicReason
                                    : "BROKER_RELAY_DOWNSTREAM_STALLED"
                            };
                            if (error is PreLeaseTerminalGapException terminalGap)
                                closedEnvelope.Metadata[ProtoProviderTradingClient.MetadataKeyCTraderOrderStateDigest] =
                                    terminalGap.CertifiedProviderConfirmedStateDigest;
                            try { _ = target.TryPublish(closedEnvelope); } catch { }
                        }
                        else
                        {
                            _ = target.TryPublish(envelope.WithLeases(cancelledLeaseIds));
                        }
                    }
                    if (cancelledLeaseIds.Length > 0)
                    {
                        var lease = target.RegisteredOrLostClosedLeaseIds[0];
                        var reason = error is PreLeaseTerminalGapException gap
                            ? gap.DeterministicReason
                            : "BROKER_RELAY_DOWNSTREAM_STALLED";
                        AppendRelayMonitorAudit(target, "RelayLeaseClosed", lease, reason);
                        _ = BroadcastRelayClosedAsync(lease, target.ConnectionId, reason, error);
                    }
                    throw;
                }
            }
            async Task WriteOutboundAsync(BrokerRelayClientSession target, LiveBrokerWsResponse outgoing, CancellationToken token) {
                try {
                    await target.WriteAsync(token);
                } catch {
                    var batch = target.DrainActiveSendStart();
                    if (!string.IsNullOrWhiteSpace(outgoing.Id)) {
                        target.CompletePendingSend(
                            outgoing.Id,
                            LiveBrokerWsMessageType.DownstreamWriteFailed,
                            "Downstream write failed.",
                            new Dictionary<string, string>(StringComparer.Ordinal) {
                                [ProtoProviderTradingClient.MetadataKeyCTraderOrderStateUncommitted] = bool.TrueString
                            });
                        AppendRelayMonitorAudit(target, "DownstreamWriteAmbiguous", outgoing.Id!);
                    } else if (!string.IsNullOrWhiteSpace(outgoing.EventId))
                        AppendRelayMonitorAudit(target, "DownstreamWriteAmbiguous", outgoing.EventId!);
                    if (batch.Length > 0) {
                        if (!target.TryPrependEvents(batch))
                            throw new InvalidOperationException("Pending downstream write exceeds resume diagnostic budget");
                        try {
                            await target.WriteAsync(token);
                        } catch (Exception error) {
                            target.RaiseDisconnect(error);
                            target.MarkCloseReplaying();
                            throw;
                        }
                        while (target.FinalizeNextReplayWrite()) { }
                    }
                    throw;
                }
                var send = outgoing;
                if (!string.IsNullOrWhiteSpace(send.Id))
                    target.CompletePendingSend(send.Id!, send);
                switch (send.MessageType) {
                    case LiveBrokerWsMessageType.Disconnect:
                        await DisposeRelayAsync(target);
                        break;
                    case LiveBrokerWsMessageType.RelayConnectionClosed:
                        target.RequestClose();
                        var closeLeaseIds = target.Leases.Values.Select(x => x.LeaseId).ToHashSet(StringComparer.Ordinal);
                        await DisposeRelayAsync(target);
                        foreach (var lease in closeLeaseIds)
                        {
                            AppendRelayMonitorAudit(target, "RelayLeaseClosed", lease, send.Reason);
                            _ = BroadcastRelayClosedAsync(
                                lease,
                                target.ConnectionId,
                                send.Reason,
                                new InvalidOperationException(send.Reason));
                        }
                        target.CancelLeaseSends(target.Leases.Values.Select(x => x.LeaseId).ToHashSet(StringComparer.Ordinal));
                        await DisposeForcedAsync(target, "SendCompleted", null);
                        break;
                }
            }
            (LiveBrokerWsResponse Envelope, LiveBrokerWsResponse? ExactResponse) Transform(BrokerRelayClientSession target, LiveBrokerWsResponse envelope) {
                if (target.Leases.IsEmpty) return (envelope, null);
                var scoped = envelope.WithLeases(target.ObservedLeases);
                if (!IsScopedToInactive(scoped, target, out var clearsInactive, out var selected))
                    return (scoped, null);
                LiveBrokerWsResponse? response = null;
                if (IsAuthoritativeExactResponse(envelope)) {
                    response = envelope.WithLeases([]);
                    response.Leases = scoped.Leases;
                    TrackDeliveredScopedOutbound(target, scoped, clearsInactive);
                } else TrackDeliveredScopedOutbound(target, scoped, clearsInactive);
                var excluded = target.Leases.Values.Where(x => x.Inactive && !selected!.Contains(x.LeaseId)).Select(x => x.LeaseId).ToArray();
                response ??= envelope.WithLeases([]);
                response.Leases = scoped.Leases;
                response.Metadata[LiveBrokerWsResponse.ExcludedInactiveLeasesMetadataKey] = string.Join(
                    LiveBrokerWsResponse.ExcludedInactiveLeasesMetadataSeparator,
                    excluded);
                return (response, envelope.WithLeases(excluded));
            }
        }

        private async Task HandleRequestAsync(
            BrokerRelayClientSession session,
            LiveBrokerWsRequest request,
            CancellationToken cancellationToken) {
            var id = request.Id;
            request.Metadata ??= new Dictionary<string, string>(StringComparer.Ordinal);
            switch (request.MessageType) {
                case LiveBrokerWsMessageType.Hello:
                    session.State = ClientSessionState.Authenticated;
                    return;
                case LiveBrokerWsMessageType.SubmitOrder:
                    return;
                case LiveBrokerWsMessageType.Heartbeat:
                    return;
                case LiveBrokerWsMessageType.Disconnect:
                    return;
                default:
                    session.CompletePendingSend(id, LiveBrokerWsMessageType.UnknownRequest,
                        $"Unknown relay request type '{request.MessageType}'.");
                    return;
            }
        }

        public ValueTuple<int, int> GetMetrics() {
            return new ValueTuple<int, int>(connections.Count, leases.Count);
        }

        public RelayMonitorMetricsSnapshot GetMonitorMetricsSnapshot() {
            var sessions = clients.Values.ToArray();
            var messagesPerSecond = sessions.Sum(x => x.Received.PerSecond() + x.Sent.PerSecond());
            var queueDepth = sessions.Sum(x => x.PendingSends);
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
            foreach (BrokerRelayClientSession session in clients.Values.OrderBy(x => x.ConnectedAtUtc)) {
                var leaseInfos = new List<RelayMonitorLeaseInfo>();
                var leaseIds = session.GetLeaseIdsSnapshot();
                foreach (var leaseId in leaseIds) {
                    if (!leases.TryGetValue(leaseId, out var lease)) continue;
                    var sharedKey = lease.SharedKey;
                    if (!connections.TryGetValue(sharedKey, out var connection)) {
                        leaseInfos.Add(new RelayMonitorLeaseInfo {
                            LeaseId = leaseId,
                            SharedKey = sharedKey
                        });
                        continue;
                    }

                    int symbolCount;
                    int minuteBarCount;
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

        public async Task DisconnectClientAsync(BrokerRelayClientSession session, CancellationToken cancellationToken) {
            if (session.IsLive) {
                var dispose = new LiveBrokerWsResponse {
                    MessageType = LiveBrokerWsMessageType.RelayConnectionClosed,
                    Reason = "admin_client_disconnect"
                };
                _ = session.TryPublish(dispose.WithLeases(session.RegisteredOrLostClosedLeaseIds));
                await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
            }

            await DisposeRelayAsync(session);
        }
    }
}
