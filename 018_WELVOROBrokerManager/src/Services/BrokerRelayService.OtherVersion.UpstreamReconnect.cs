/*
 * Replaces a relay session's upstream connection with a newly created client and carries its lease
 * and subscription bookkeeping across to the replacement. It first takes a per-key reconnect gate
 * and then the session's subscription operation gate, all under one 15-second token. It gives up
 * if the session is no longer the current entry in va, if skipIfConnected is set and c(session) is
 * true, or if the transport reports it is connected on a generation other than the faulted one.
 * Otherwise it snapshots the session's state, connects the replacement, copies and resubscribes
 * that state, then swaps the entry in va. It then retires the old event pump. On failure before
 * the swap, the replacement is passed to g and the failure is logged and reported.
 */
using WELVORO.Core.Licensing;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task ReconnectUpstreamAsync(hu session, bool skipIfConnected, Exception reason, long? faultedGeneration)
    {
        // The one token covers both gate waits, the connect and the resubscribe calls; when it
        // expires before the swap, committed stays false and the finally block discards the
        // replacement.
        using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var reconnectGate = b(session.Key);
        CancellationToken cancellationToken = timeoutSource.Token;
        IRelayUpstreamClient? client = null;
        hu? replacement = null;
        bool committed = false;
        bool operationGateHeld = false;
        // This wait is outside the try, so a timeout here releases nothing and the exception goes
        // straight to the caller.
        await reconnectGate.WaitAsync(cancellationToken);
        try
        {
            // A session that was replaced or removed while this call waited is left untouched; the
            // finally block still releases the reconnect gate.
            if (!va.TryGetValue(session.Key, out hu? current) || !object.ReferenceEquals(current, session))
            {
                return;
            }
            await session.SubscriptionOperationGate.WaitAsync(cancellationToken);
            operationGateHeld = true;
            // Checked again because the entry may have changed while this call waited on the
            // operation gate.
            if (!va.TryGetValue(session.Key, out current) || !object.ReferenceEquals(current, session))
            {
                return;
            }
            if (skipIfConnected && c(session))
            {
                uz.LogInformation(hd.jz.gA(), session.Key, reason.Message);
                return;
            }
            if (faultedGeneration.HasValue)
            {
                // Example: a fault raised on generation 3 while the transport reports connected on
                // generation 4 is stale, so nothing is rebuilt. A null health result, a
                // disconnected transport or a matching generation goes on to reconnect.
                long generation = faultedGeneration.GetValueOrDefault();
                if (session.BrokerClient is IRelayUpstreamTransportHealthSource healthSource)
                {
                    LiveBrokerTransportHealth health = healthSource.GetTransportHealth();
                    if (health != null && health.IsConnected && health.Generation != generation)
                    {
                        uz.LogInformation(hd.jz.ga(), session.Key, generation, health.Generation, reason.Message);
                        return;
                    }
                }
            }

            List<string> leaseIds;
            Dictionary<string, HashSet<long>> symbolSubscriptions;
            Dictionary<long, int> symbolCounts;
            Dictionary<string, HashSet<long>> minuteBarSubscriptions;
            Dictionary<long, int> minuteBarCounts;
            // The snapshot is taken under the lock so that no later await holds SyncRoot; the
            // per-lease sets stay shared with the session until the copy below gives the
            // replacement new sets.
            lock (session.SyncRoot)
            {
                leaseIds = session.LeaseIds.ToList();
                symbolSubscriptions = session.SymbolSubscriptionsByLease.ToDictionary(static entry => entry.Key, static entry => entry.Value, StringComparer.Ordinal);
                symbolCounts = new Dictionary<long, int>(session.SymbolSubscriberCounts);
                minuteBarSubscriptions = session.MinuteBarSubscriptionsByLease.ToDictionary(static entry => entry.Key, static entry => entry.Value, StringComparer.Ordinal);
                minuteBarCounts = new Dictionary<long, int>(session.MinuteBarSubscriberCounts);
            }

            client = uw.Create(session.ConnectRequest);
            // Built with xv set to 1 and a fourth constructor argument one above what A(session)
            // returns, so 5 becomes 6.
            replacement = new hu(session.Key, client, session.ConnectRequest, A(session) + 1L) { xv = 1 };
            B(replacement);
            // The fault is recorded with BlocksMutationAuthority set before any connect is tried,
            // and its description carries the triggering exception's message.
            A(replacement, new hw
            {
                Fault = new LiveBrokerMarketDataFault
                {
                    Code = hd.jz.gB(),
                    Description = hd.jz.gb() + reason.Message + hd.jz.gC(),
                    OccurredAtUtc = DateTime.UtcNow,
                },
                BlocksMutationAuthority = true,
            });
            // The connect stops at whichever comes first, vm or the overall 15-second limit.
            using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                connectTimeout.CancelAfter(vm);
                if (session.ConnectRequest.MarketDataOnly)
                {
                    await client.ConnectMarketDataAsync(connectTimeout.Token);
                }
                else
                {
                    await client.ConnectAsync(connectTimeout.Token);
                }
            }
            a(replacement);
            C(replacement);
            // Counts are copied as they were in the snapshot, not recomputed from the per-lease
            // sets.
            lock (replacement.SyncRoot)
            {
                foreach (string leaseId in leaseIds)
                {
                    replacement.LeaseIds.Add(leaseId);
                }
                foreach ((string leaseId, HashSet<long> symbolIds) in symbolSubscriptions)
                {
                    replacement.SymbolSubscriptionsByLease[leaseId] = new HashSet<long>(symbolIds);
                }
                foreach ((long symbolId, int count) in symbolCounts)
                {
                    replacement.SymbolSubscriberCounts[symbolId] = count;
                }
                foreach ((string leaseId, HashSet<long> symbolIds) in minuteBarSubscriptions)
                {
                    replacement.MinuteBarSubscriptionsByLease[leaseId] = new HashSet<long>(symbolIds);
                }
                foreach ((long symbolId, int count) in minuteBarCounts)
                {
                    replacement.MinuteBarSubscriberCounts[symbolId] = count;
                }
            }
            // Locks are taken in the order old session then replacement, the same order used for
            // the swap below.
            lock (session.SyncRoot)
            {
                lock (replacement.SyncRoot)
                {
                    A(session, replacement);
                }
            }

            if (symbolCounts.Count > 0)
            {
                await client.SubscribeSpotsAsync(symbolCounts.Keys, true, cancellationToken);
            }
            if (minuteBarCounts.Count > 0)
            {
                // If minute bars were subscribed and the provider's client lacks the minute-bar
                // stream, this throws before the swap, and the finally path discards the
                // replacement.
                var minuteBarStream = client as ILiveBrokerMinuteBarStream
                    ?? throw new InvalidOperationException(hd.jz.FS() + session.ConnectRequest.ProviderId + hd.jz.gc());
                await minuteBarStream.SubscribeMinuteBarsAsync(minuteBarCounts.Keys, cancellationToken);
            }
            await b(replacement, cancellationToken);
            await B(replacement, cancellationToken);

            // Leases added to the old session after the snapshot get only empty subscription sets.
            // Tracked protection-order symbols are merged with TryAdd, so existing entries stay as
            // they are. The swap in va and the volatile write of session.c happen under the old
            // session's lock.
            lock (session.SyncRoot)
            {
                lock (replacement.SyncRoot)
                {
                    foreach (string leaseId in session.LeaseIds)
                    {
                        replacement.LeaseIds.Add(leaseId);
                        if (!replacement.SymbolSubscriptionsByLease.ContainsKey(leaseId))
                        {
                            replacement.SymbolSubscriptionsByLease[leaseId] = new HashSet<long>();
                        }
                        if (!replacement.MinuteBarSubscriptionsByLease.ContainsKey(leaseId))
                        {
                            replacement.MinuteBarSubscriptionsByLease[leaseId] = new HashSet<long>();
                        }
                    }
                    foreach (long symbolId in session.TrackedProtectionOrderSymbolIds.Keys)
                    {
                        replacement.TrackedProtectionOrderSymbolIds.TryAdd(symbolId, 0);
                    }
                }
                va[session.Key] = replacement;
                Volatile.Write(ref session.c, 1);
            }
            // Cleared so the finally block cannot dispose a client the replacement now owns.
            client = null;
            committed = true;

            // Completing the old channel lets the old pump finish. The operation gate is released
            // before waiting on the pump, and the flag is cleared so the finally block does not
            // release it twice.
            session.UpstreamEvents.Writer.TryComplete();
            session.SubscriptionOperationGate.Release();
            operationGateHeld = false;
            Task? pumpTask = session.UpstreamEventPumpTask;
            if (pumpTask != null)
            {
                try
                {
                    // A pump failure is only logged, because the swap has already happened.
                    await pumpTask;
                }
                catch (Exception ex)
                {
                    uz.LogWarning(ex, hd.jz.gD(), session.Key);
                }
            }
            try
            {
                // Runs again without cancellation once the old pump has finished; a failure is
                // only logged.
                await B(replacement, CancellationToken.None);
            }
            catch (Exception ex)
            {
                uz.LogWarning(ex, hd.jz.gd(), session.Key);
            }
            d(replacement);
        }
        finally
        {
            if (operationGateHeld)
            {
                session.SubscriptionOperationGate.Release();
            }
            reconnectGate.Release();
            if (!committed)
            {
                // A replacement that never became current is passed to g, and the reason is logged
                // and passed to A. A client created before any replacement existed is disposed
                // directly.
                if (replacement != null)
                {
                    await g(replacement);
                    uz.LogWarning(reason, hd.jz.gE(), session.Key);
                    await A(hd.jz.fH(), hd.jz.ge(), hd.jz.gF(), null, null, session.Key, null, null, null, reason.Message, null, null, null);
                }
                else
                {
                    client?.Dispose();
                }
            }
        }
        // The old session goes to g only after a successful swap and after both gates have been
        // released.
        if (committed && replacement != null)
        {
            await g(session);
        }
    }
}
