/*
 * Releases one lease on a shared broker session. The lease is dropped from the lease index, its
 * resources are freed and a lifecycle event is broadcast. The code then takes symbol locks and the
 * session's subscription gate, unsubscribes the broker streams that only this lease still uses,
 * and updates the subscriber counts under the session's SyncRoot. If an unsubscribe fails while
 * other leases remain, the whole shared session is failed. If no lease remains, the session is
 * removed from the key map under its per-key gate, disposed, and a second lifecycle event is
 * broadcast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services
{
    public sealed partial class BrokerRelayService : IDisposable
    {
        private async Task ReleaseLeaseAsync(string leaseId, CancellationToken cancellationToken)
        {
            SharedBrokerSession session;
            // TryRemove makes repeated or concurrent releases of the same id harmless: only one
            // caller gets the lease, and the others return here with nothing done.
            if (!_leasesById.TryRemove(leaseId, out var lease))
            {
                return;
            }

            lease.Session.RemoveLease(leaseId);
            ReleaseLeaseResources(leaseId);
            await BroadcastLifecycleEventAsync(hd.jz.Fv(), hd.jz.FW(), hd.jz.Fw(), lease.Session.ConnectionId, leaseId, lease.SharedKey, null, null, null, null, null, null, null);

            IDisposable symbolLock;
            // The locks cover the symbol set read before the waits. While waiting, the key may
            // have been given a new session or the lease may have gained symbols. The check below
            // confirms that the same session instance is still registered and that every current
            // symbol is locked; otherwise both holds are released and the loop retries with a
            // fresh snapshot.
            while (true)
            {
                if (!_sharedSessionsByKey.TryGetValue(lease.SharedKey, out var candidate))
                {
                    // With no session under the key there are no broker subscriptions left to
                    // undo.
                    return;
                }

                session = candidate;
                var lockedSymbolIds = GetLeaseSymbolIds(session, leaseId);
                // CancellationToken.None keeps the release from stopping halfway once the lease
                // has already left the index.
                symbolLock = await AcquireSymbolLocksAsync(session, lockedSymbolIds, CancellationToken.None);
                await session.SubscriptionOperationGate.WaitAsync(CancellationToken.None);
                if (_sharedSessionsByKey.TryGetValue(lease.SharedKey, out var current)
                    && ReferenceEquals(current, session)
                    && GetLeaseSymbolIds(session, leaseId).All(lockedSymbolIds.Contains))
                {
                    break;
                }

                session.SubscriptionOperationGate.Release();
                symbolLock.Dispose();
            }

            Exception? failure = null;
            var spotSymbolIds = new List<long>();
            var minuteBarSymbolIds = new List<long>();
            var sessionEmpty = false;
            try
            {
                lock (session.SyncRoot)
                {
                    if (session.SymbolSubscriptionsByLease.TryGetValue(leaseId, out var leaseSymbols))
                    {
                        // Only symbols where this lease is the last subscriber reach the broker.
                        // For example, a count of 3 keeps the symbol and a count of 1 unsubscribes
                        // it. A symbol missing from the counts is skipped here, while a minute bar
                        // missing from its counts reads as 0 and is included.
                        spotSymbolIds.AddRange(leaseSymbols.Where(symbolId => session.SymbolSubscriberCounts.TryGetValue(symbolId, out var count) && count <= 1));
                    }

                    if (session.MinuteBarSubscriptionsByLease.TryGetValue(leaseId, out var leaseMinuteBars))
                    {
                        minuteBarSymbolIds.AddRange(leaseMinuteBars.Where(symbolId => session.MinuteBarSubscriberCounts.GetValueOrDefault(symbolId) <= 1));
                    }
                }

                if (minuteBarSymbolIds.Count > 0)
                {
                    try
                    {
                        // A broker client without minute bar streaming throws; the catch records
                        // this as a failure instead of ending the release.
                        var minuteBarStream = session.BrokerClient as ILiveBrokerMinuteBarStream
                            ?? throw new InvalidOperationException(hd.jz.FS() + session.ConnectRequest.ProviderId + hd.jz.FX());
                        await minuteBarStream.UnsubscribeMinuteBarsAsync(minuteBarSymbolIds, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // The first failure is kept for the decision after the locks are released.
                        failure ??= ex;
                        _logger.LogDebug(ex, hd.jz.Fx(), session.Key, leaseId);
                    }
                }

                var leaseFailure = await UnsubscribeLeaseStreamsAsync(session, leaseId, cancellationToken);
                failure ??= leaseFailure;

                if (spotSymbolIds.Count > 0)
                {
                    try
                    {
                        await session.BrokerClient.UnsubscribeSpotsAsync(spotSymbolIds, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        _logger.LogDebug(ex, hd.jz.FY(), session.Key, leaseId);
                    }
                }

                // Counts change only after the broker calls, so the last-subscriber choices above
                // match the state being adjusted. For example, a count of 2 becomes 1 and a count
                // of 1 removes the entry.
                lock (session.SyncRoot)
                {
                    session.LeaseIds.Remove(leaseId);
                    if (session.SymbolSubscriptionsByLease.TryGetValue(leaseId, out var leaseSymbols))
                    {
                        foreach (var symbolId in leaseSymbols)
                        {
                            if (session.SymbolSubscriberCounts.TryGetValue(symbolId, out var count))
                            {
                                if (count > 1)
                                {
                                    session.SymbolSubscriberCounts[symbolId] = count - 1;
                                }
                                else
                                {
                                    session.SymbolSubscriberCounts.Remove(symbolId);
                                }
                            }
                        }
                    }

                    session.SymbolSubscriptionsByLease.Remove(leaseId);
                    if (session.MinuteBarSubscriptionsByLease.TryGetValue(leaseId, out var leaseMinuteBars))
                    {
                        foreach (var symbolId in leaseMinuteBars)
                        {
                            // A missing entry gives -1, which falls into the remove branch and has
                            // no effect.
                            var remaining = session.MinuteBarSubscriberCounts.GetValueOrDefault(symbolId) - 1;
                            if (remaining <= 0)
                            {
                                session.MinuteBarSubscriberCounts.Remove(symbolId);
                            }
                            else
                            {
                                session.MinuteBarSubscriberCounts[symbolId] = remaining;
                            }
                        }
                    }

                    session.MinuteBarSubscriptionsByLease.Remove(leaseId);
                    // Read under SyncRoot, so it reflects the lease set right after this lease
                    // left.
                    sessionEmpty = session.LeaseIds.Count == 0;
                }
            }
            finally
            {
                // The gate and the symbol locks are released in reverse order of acquisition, even
                // when the code above throws.
                session.SubscriptionOperationGate.Release();
                symbolLock.Dispose();
            }

            // When leases remain, a failed unsubscribe leaves the broker state unknown, so the
            // shared session is failed. When the session is empty, it is torn down below instead.
            if (failure != null && !sessionEmpty)
            {
                try
                {
                    await FailSharedSessionAsync(session, failure, null, false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, hd.jz.Fy(), session.Key, leaseId);
                }

                return;
            }

            if (!sessionEmpty)
            {
                return;
            }

            var removed = false;
            var sharedGate = GetSharedSessionGate(session.Key);
            // Another lease may have joined after SyncRoot was released, so the registration and
            // the lease count are checked again under the per-key gate.
            await sharedGate.WaitAsync(CancellationToken.None);
            try
            {
                if (!_sharedSessionsByKey.TryGetValue(session.Key, out var current) || !ReferenceEquals(current, session))
                {
                    return;
                }

                lock (session.SyncRoot)
                {
                    if (session.LeaseIds.Count > 0)
                    {
                        return;
                    }
                }

                _sharedSessionsByKey.TryRemove(session.Key, out _);
                removed = true;
            }
            finally
            {
                sharedGate.Release();
            }

            // Dispose and broadcast run outside the gate, and only when this call removed the
            // session.
            if (!removed)
            {
                return;
            }

            await DisposeSharedSessionAsync(session);
            await BroadcastLifecycleEventAsync(hd.jz.FZ(), hd.jz.FW(), hd.jz.Fz(), null, null, session.Key, null, null, null, null, null, null, null);
        }
    }
}
