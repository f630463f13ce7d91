/*
 * Handles broker connect responses and moves upstream events into a per-session channel for a
 * background pump to deliver. A connect response is matched to its relay connection and shared
 * session through `vb` and `va`, which starts that session's pump once and may queue a
 * transport-state correction for the lease. Every forwarded event goes through
 * `QueueUpstreamEvent`. A write that cannot be queued retires the whole shared upstream: mutation
 * authority is revoked, the channel is completed with the failure, the session and its leases are
 * unmapped, and attached connections are aborted. Cleanup then continues on a background task.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using WELVORO.BrokerManager;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private void HandleConnectResponse(JsonNode? payload)
    {
        try
        {
            // A null payload, a null result or malformed JSON each end the handler without effect,
            // because the catch below swallows `JsonException`.
            var response=payload is null ? null : LiveBrokerJson.Deserialize<LiveBrokerConnectResponse>(payload);
            if(response is null)return;
            // A blank or unknown lease id is ignored. The connection's `SharedKey` then finds the
            // shared session.
            if(string.IsNullOrWhiteSpace(response.LeaseId)||!vb.TryGetValue(response.LeaseId, out var connection))return;
            if(!va.TryGetValue(connection.SharedKey, out var session))return;
            // The pump is started before the snapshot is queued, so that event has a reader to
            // drain it.
            EnsureUpstreamEventPump(session);
            QueueConnectResponseSnapshot(session,connection.LeaseId,response);
        }
        catch(System.Text.Json.JsonException)
        {
            return;
        }
    }

    private void QueueConnectResponseSnapshot(RelayUpstreamSession session,string leaseId,LiveBrokerConnectResponse response)
    {
        lock(session.UpstreamStateSync)
        {
            // Nothing is queued when the client already reports the session's connected flag and
            // generation. Otherwise the event carries the session's own values, not the
            // response's, so the lease is corrected to the relay's view. This is done under
            // `UpstreamStateSync` so both fields are read together.
            if(session.UpstreamConnected==response.UpstreamConnected&&
               session.UpstreamGeneration==response.UpstreamGeneration)return;
            QueueUpstreamEvent(session,new RelayUpstreamEvent
            {
                TargetLeaseId=leaseId,
                TransportState=new LiveBrokerTransportStateEvent
                {
                    Connected=session.UpstreamConnected,
                    UpstreamGeneration=session.UpstreamGeneration,
                    Reason="connect.response snapshot",
                    OccurredAtUtc=DateTime.UtcNow
                }
            });
        }
    }

    private void EnsureUpstreamEventPump(RelayUpstreamSession session)
    {
        // A disposed session never starts a pump.
        if(Volatile.Read(ref session.Disposed)!=0)return;
        // The compare-exchange lets exactly one caller flip the flag from 0 to 1, so at most one
        // pump task runs per session.
        if(Interlocked.CompareExchange(ref session.UpstreamEventPumpStarted,1,0)!=0)return;
        session.UpstreamEventPumpTask=Task.Run(()=>RunUpstreamEventPumpAsync(session),CancellationToken.None);
    }

    private void QueueUpstreamEvent(RelayUpstreamSession session,RelayUpstreamEvent upstreamEvent)
    {
        // Once an abort has begun, every event is dropped silently.
        if(Volatile.Read(ref session.AbortStarted)!=0)
        {
            return;
        }
        // Events that block mutation authority are written under `MutationDispatchRoot`, the same
        // lock retirement holds. Such an event therefore cannot be queued after authority was
        // revoked.
        if(upstreamEvent.BlocksMutationAuthority)
        {
            lock(session.MutationDispatchRoot)
            {
                if(Volatile.Read(ref session.Closed)!=0)
                {
                    return;
                }
                if(Volatile.Read(ref session.MutationAuthorityRevoked)!=0)
                {
                    return;
                }
                if(Volatile.Read(ref session.AbortStarted)!=0)
                {
                    return;
                }
                // The count is raised before the write is attempted.
                session.OutboundMutationCount++;
                // `TryWrite` returns false when the channel is full or already completed. That
                // failure leaves the lock and falls through to retirement below.
                if(session.UpstreamEvents.Writer.TryWrite(upstreamEvent))
                {
                    return;
                }
            }
        }
        else
        {
            if(session.UpstreamEvents.Writer.TryWrite(upstreamEvent))
            {
                return;
            }
            // A failed write on a closed or aborting session is dropped rather than treated as
            // overflow.
            if(Volatile.Read(ref session.Closed)!=0)
            {
                return;
            }
            if(Volatile.Read(ref session.AbortStarted)!=0)
            {
                return;
            }
        }
        var failure=new InvalidOperationException(
            $"Broker relay event queue is full for shared upstream event "+
            $"{upstreamEvent.DescribeEventType()} (capacity=4096).");
        RetireSharedUpstream(session,upstreamEvent.DescribeEventType(),failure);
    }

    private void RetireSharedUpstream(RelayUpstreamSession session,string failureSource,Exception failure)
    {
        // When an abort is already underway, this only completes the writer and logs. No lease is
        // touched.
        if(Volatile.Read(ref session.AbortStarted)!=0)
        {
            session.UpstreamEvents.Writer.TryComplete(failure);
            uz.LogWarning(
                failure,
                "Broker relay shared upstream {SharedKey} is already aborting after {Failure}.",
                session.Key,
                failureSource);
            return;
        }
        List<RelayConnection> abortedConnections;
        lock(session.MutationDispatchRoot)
        {
            // Only the first caller to set the revoked flag continues, which makes retirement run
            // once.
            if(Interlocked.CompareExchange(ref session.MutationAuthorityRevoked,1,0)!=0)return;
            try
            {
                session.MutationAuthorityCts.Cancel();
            }
            catch(AggregateException cancelFailure)
            {
                // `Cancel` raises `AggregateException` when a registered callback throws. That
                // error is wrapped together with the original failure so both reach the log and
                // the channel.
                failure=new AggregateException("Failed to cancel broker relay outbound mutation.",failure,cancelFailure);
            }
            List<string> leaseIds;
            lock(session.SyncRoot)
            {
                // Bumping the generation and copying the lease ids under `SyncRoot` gives one
                // consistent snapshot to tear down.
                session.ReconcileGeneration++;
                leaseIds=session.LeaseIds.ToList();
            }
            session.UpstreamEvents.Writer.TryComplete(failure);
            // The key-value overload removes the entry only if the key still maps to this session,
            // so a newer session under the same key survives.
            va.TryRemove(new KeyValuePair<string,RelayUpstreamSession>(session.Key,session));
            abortedConnections=new List<RelayConnection>();
            foreach(var leaseId in leaseIds)
            {
                // A lease already removed elsewhere is skipped, so each connection is aborted at
                // most once.
                if(!vb.TryRemove(leaseId,out var connection))continue;
                abortedConnections.Add(connection);
                connection.Session.RemoveLease(leaseId);
            }
        }
        // Aborts run after the lock is released, so connection teardown does not happen while
        // holding `MutationDispatchRoot`.
        foreach(var connection in abortedConnections)
            connection.Session.Abort();
        uz.LogCritical(
            failure,
            "Retiring broker relay shared upstream {SharedKey} after {Failure}. "+
            "Aborting {LeaseCount} attached sessions so clients recreate the upstream "+
            "with the current broker keys and credentials.",
            session.Key,
            failureSource,
            abortedConnections.Count);
        Task.Run(()=>FinishRetiringSharedUpstreamAsync(session,failure,abortedConnections.Count),CancellationToken.None);
    }

    private static void FailPendingUpstreamRequests(RelayUpstreamSession session)
    {
        // `TryRead` can still drain buffered items after the writer is completed. Each leftover
        // request's completion is faulted rather than left waiting.
        while(session.UpstreamEvents.Reader.TryRead(out var upstreamEvent))
        {
            upstreamEvent.Completion?.TrySetException(new InvalidOperationException(
                $"Broker relay shared upstream {session.Key} closed before dispatching the request."));
        }
    }

    private static void AdvanceReconcileGeneration(RelayUpstreamSession session)
    {
        lock(session.SyncRoot)
        {
            session.ReconcileGeneration++;
        }
    }

    private async Task ForwardRuntimeSpotEventAsync(RelayUpstreamSession session,ProtoOASpotEvent spotEvent)=>
        QueueUpstreamEvent(session,new RelayUpstreamEvent{RuntimeSpotEvent=spotEvent});

    private async Task ForwardMinuteBarAsync(RelayUpstreamSession session,LiveBrokerMinuteBar minuteBar)=>
        QueueUpstreamEvent(session,new RelayUpstreamEvent{MinuteBar=minuteBar});

    /// <summary>
    /// Market-data and connection faults are the forwarded events marked `BlocksMutationAuthority`,
    /// so they take the locked path in `QueueUpstreamEvent`.
    /// </summary>
    private async Task ForwardMarketDataFaultAsync(RelayUpstreamSession session,LiveBrokerMarketDataFault fault)=>
        QueueUpstreamEvent(session,new RelayUpstreamEvent { MarketDataFault = fault, BlocksMutationAuthority = true });

    private async Task ForwardConnectionFaultAsync(RelayUpstreamSession session,string message)=>
        QueueUpstreamEvent(session,new RelayUpstreamEvent { MarketDataFault = new LiveBrokerMarketDataFault { Kind = LiveBrokerMarketDataFaultKind.Connection, Message = message }, BlocksMutationAuthority = true });

    private async Task ForwardSpotSubscriptionRestoredAsync(RelayUpstreamSession session,LiveBrokerSpotSubscriptionRestoredEvent restored)=>
        QueueUpstreamEvent(session,new RelayUpstreamEvent{SpotSubscriptionRestored=restored});

    private async Task ForwardTransportStateAsync(RelayUpstreamSession session,LiveBrokerTransportStateEvent transportState,string? targetLeaseId=null)
    {
        // `targetLeaseId` defaults to null for callers that name no lease.
        QueueUpstreamEvent(session,new RelayUpstreamEvent{TransportState=transportState,TargetLeaseId=targetLeaseId});
    }
}
