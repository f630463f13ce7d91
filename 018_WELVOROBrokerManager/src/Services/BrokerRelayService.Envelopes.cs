/*
 * Runs one relay client's WebSocket session. A receive loop reassembles frames into whole messages
 * and dispatches them. Alongside it, a writer task drains the session's outbox to the socket, and
 * keepalive and stale pre-authentication sweep loops run on periodic timers. All four share one
 * linked cancellation token. On exit the token is cancelled, the session is closed and
 * deactivated, and each background task is awaited, with only the expected cancellations
 * swallowed. Before writing, outgoing envelopes are rescoped to the session's leases, and a failed
 * write turns into close notices for the affected leases.
 */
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
    /// <summary>
    /// The session loop of another version of the relay: its session keeps an outbox, lease replay and
    /// LiveBrokerWsMessageType envelopes, none of which is in this build.
    /// </summary>
    public sealed partial class BrokerRelayService : IDisposable {
        public async Task RunSessionAsync(BrokerRelayClientSession session, CancellationToken cancellationToken) {
            // Cancelling either the host token or the session's own token stops the receive loop,
            // the writer and both timer loops together.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                session.CancellationToken);
            Task? writer = null;
            using var keepAlive = new PeriodicTimer(KeepAliveInterval);
            using var staleSweep = new PeriodicTimer(StaleSessionSweepInterval);
            // Both timer loops start before the try block, so the finally block awaits them even
            // if starting the writer fails.
            var keepAliveTask = RunSessionKeepAliveAsync(session, keepAlive, linked.Token);
            var staleSweepTask = RunStalePreAuthSweepAsync(session, staleSweep, linked.Token);
            try {
                // CancellationToken.None ensures Task.Run always starts the writer. The writer
                // stops through linked.Token instead.
                writer = Task.Run(() => WriteAsync(session, linked.Token), CancellationToken.None);
                // One 64 KiB buffer is reused for every frame. Each message is copied into a new
                // ArrayBufferWriter, so a message larger than the buffer is assembled from several
                // reads.
                var frameBuffer = new byte[64 * 1024];
                while (!linked.Token.IsCancellationRequested && session.State != ClientSessionState.Closed) {
                    var received = await session.WebSocket.ReceiveAsync(frameBuffer.AsMemory(), linked.Token);
                    // A close frame at the start of a message ends the session normally. A close
                    // frame arriving mid-message throws instead, and the exception leaves through
                    // the finally block.
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    var message = new ArrayBufferWriter<byte>();
                    message.Write(frameBuffer.AsSpan(0, received.Count));
                    while (!received.EndOfMessage) {
                        received = await session.WebSocket.ReceiveAsync(frameBuffer.AsMemory(), linked.Token);
                        if (received.MessageType == WebSocketMessageType.Close) throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "Relay WebSocket closed with an incomplete message");
                        message.Write(frameBuffer.AsSpan(0, received.Count));
                    }
                    try {
                        // A malformed envelope becomes a JsonException, which is logged and ends
                        // the session. Other handler errors are logged and the loop keeps reading.
                        if (!TryParseWsRequest(message.WrittenMemory, out var request, out var parseError))
                            throw new JsonException(parseError ?? "Invalid relay request envelope");
                        if (request.MessageType == LiveBrokerWsMessageType.ApplicationRequest) {
                            // Only application requests refresh InactiveSinceTicks.
                            // Interlocked.Exchange writes the 64-bit value as a single atomic
                            // operation.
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
                // Cancelling first lets the writer and timer loops unwind before they are awaited.
                // RequestClose and DeactivateSessionAsync run before those awaits, so they happen
                // even if an await rethrows. The deactivate call is told whether LeaseIds is
                // non-empty.
                await linked.CancelAsync();
                keepAlive.Dispose();
                staleSweep.Dispose();
                session.RequestClose();
                await DeactivateSessionAsync(session, session.LeaseIds.Count > 0);
                // The writer's expected cancellation and disposal exceptions are swallowed. Any
                // other cancellation is rethrown, and any other error is raised as a disconnect on
                // the session and then rethrown.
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
                // Keepalive failures other than these cancellations are only logged, not rethrown.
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
                // Sweep-loop failures are treated the same way as keepalive failures.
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

            // Drains the outbox one batch at a time: each wake-up reads everything queued and
            // rescopes each envelope through Transform before writing it. After the batch, the
            // excluded-lease copy produced for the batch's last envelope is written, if there is
            // one.
            async Task WriteAsync(BrokerRelayClientSession target, CancellationToken token) {
                // This resync notice is published only on failure, and only when lease sends were
                // cancelled; it is scoped to those leases.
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
                        // Once the outbox is completed and fully drained, the loop stops instead
                        // of waiting again.
                        if (target.Outbox.Reader.Completion.IsCompleted) break;
                    }
                } catch (ChannelClosedException error) when (token.IsCancellationRequested) {
                    logger.LogDebug(error, "Broker relay session outbox closed during cancellation.");
                } catch (Exception error) {
                    Count(true);
                    target.RaiseDisconnect(error);
                    AppendRelayMonitorAudit(target, "WsPublish", correlationId: "");
                    // Cancels pending lease sends and takes the affected lease ids before deciding
                    // which notice the client gets.
                    var cancelledLeaseIds = target.CancelLeaseSendsAndCloseLeaseIdsSnapshot();
                    // Only a live session is sent a closing notice. With no cancelled leases it
                    // gets RelayConnectionClosed, whose reason is the gap's deterministic reason
                    // or BROKER_RELAY_DOWNSTREAM_STALLED for other errors. With cancelled leases
                    // it gets the resync envelope scoped to them.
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
                            // A terminal gap also puts its certified provider state digest into
                            // the notice's metadata.
                            if (error is PreLeaseTerminalGapException terminalGap)
                                closedEnvelope.Metadata[ProtoProviderTradingClient.MetadataKeyCTraderOrderStateDigest] =
                                    terminalGap.CertifiedProviderConfirmedStateDigest;
                            // Any throw from this publish is ignored, so the writer's original
                            // error is the one rethrown below.
                            try { _ = target.TryPublish(closedEnvelope); } catch { }
                        }
                        else
                        {
                            _ = target.TryPublish(envelope.WithLeases(cancelledLeaseIds));
                        }
                    }
                    // Lease closure is audited and broadcast only for the first entry of
                    // RegisteredOrLostClosedLeaseIds, and the broadcast task is not awaited.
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
            // target.WriteAsync is called without the envelope. On failure, a pending send with
            // this Id completes as DownstreamWriteFailed, with the uncommitted-order metadata set
            // to true, and the audit records the write as ambiguous.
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
                    // Events that were being sent are put back at the front of the queue and
                    // written once more. If they exceed the resume budget, an
                    // InvalidOperationException is thrown. If the retry fails, the session is
                    // marked close-replaying. Even after a successful retry, the original error is
                    // rethrown.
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
                        // Finalises replayed writes until FinalizeNextReplayWrite reports that
                        // none are left.
                        while (target.FinalizeNextReplayWrite()) { }
                    }
                    throw;
                }
                var send = outgoing;
                // Only a successful write completes the pending send with the envelope itself.
                if (!string.IsNullOrWhiteSpace(send.Id))
                    target.CompletePendingSend(send.Id!, send);
                switch (send.MessageType) {
                    // The relay is torn down only after the Disconnect envelope has been written,
                    // so the client receives it first.
                    case LiveBrokerWsMessageType.Disconnect:
                        await DisposeRelayAsync(target);
                        break;
                    // Once a close notice is written, the session is closed and the relay
                    // disposed. Closure is then audited and broadcast for each lease id captured
                    // before disposal. Finally, the leases' sends are cancelled and the session is
                    // force-disposed.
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
                // A session without leases gets the envelope unchanged. Otherwise the envelope is
                // scoped to the observed leases. If that scope involves inactive leases, the
                // output lists the unselected inactive leases in metadata, joined with the
                // response's separator. It also returns a second envelope scoped to just those
                // leases.
                if (target.Leases.IsEmpty) return (envelope, null);
                var scoped = envelope.WithLeases(target.ObservedLeases);
                if (!IsScopedToInactive(scoped, target, out var clearsInactive, out var selected))
                    return (scoped, null);
                LiveBrokerWsResponse? response = null;
                // For an authoritative exact response the lease-free copy is made before tracking.
                // For other envelopes, the ??= below makes it.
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

        /// <summary>
        /// Hello sets the session to Authenticated. SubmitOrder, Heartbeat and Disconnect return
        /// without further action. Any other type completes the request's pending send as
        /// UnknownRequest.
        /// </summary>
        private async Task HandleRequestAsync(
            BrokerRelayClientSession session,
            LiveBrokerWsRequest request,
            CancellationToken cancellationToken) {
            var id = request.Id;
            // A missing Metadata is replaced with an empty ordinal dictionary, so later code can
            // index it.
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

        /// <summary>
        /// A live session is sent a RelayConnectionClosed notice scoped to its registered or
        /// lost-closed leases, then given 100 ms for the writer to send it before the relay is
        /// disposed. A session that is not live is disposed at once. Cancelling the token during
        /// the wait throws, and the relay is then not disposed here.
        /// </summary>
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
