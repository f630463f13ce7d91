/*
 * Drains a session's upstream event channel in arrival order, awaiting each event before reading
 * the next, and routes it by whichever payload it carries to recording, lease dispatch or
 * completion signalling. A stop request or any failure fails the current item's completion and
 * ends the loop. Failures also record a transport fault. Once an event flagged as blocking
 * mutation authority has been handled, it decrements a pending counter under its own lock.
 */
using WELVORO.Core.LiveBroker;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task PumpAsync(BrokerSessionRuntime session)
    {
        await foreach (UpstreamRelayEvent item in session.UpstreamEvents.Reader.ReadAllAsync())
        {
            // Checked per item, so a stop takes effect at the next event read; that item's
            // completion is failed and nothing further is read from the channel.
            if (Volatile.Read(ref session.StopRequested) != 0)
            {
                item.Completion?.TrySetException(new InvalidOperationException(string.Concat(hd.jz.Bb(), session.Key, hd.jz.GW())));
                return;
            }
            try
            {
                if (item.Spot != null)
                {
                    await RecordSpotAsync(session, item.Spot);
                }
                else if (item.Execution != null)
                {
                    // The lease list is copied once under SyncRoot so that the adjustment,
                    // protection orders and execution all reach the same leases, in that order,
                    // even if leases change between sends.
                    if (item.InventoryAdjustment != null || item.ProtectionOrders != null)
                    {
                        List<string> leaseIds;
                        lock (session.SyncRoot)
                        {
                            leaseIds = session.LeaseIds.ToList();
                        }
                        if (item.InventoryAdjustment != null)
                        {
                            await DispatchAsync(leaseIds, hd.jz.Gw(), item.InventoryAdjustment);
                        }
                        if (item.ProtectionOrders != null)
                        {
                            await DispatchAsync(leaseIds, hd.jz.bL(), item.ProtectionOrders);
                        }
                        await DispatchAsync(leaseIds, hd.jz.Fj(), SnapshotPayload<ProtoOAExecutionEvent>(item.Execution));
                    }
                    else
                    {
                        // With no extra payloads, the execution goes through the per-session
                        // overload instead of a lease snapshot.
                        await DispatchAsync<ProtoOAExecutionEvent>(session, hd.jz.Fj(), item.Execution);
                    }
                }
                else if (item.OrderError != null)
                {
                    await DispatchAsync(session, item.OrderError);
                }
                else if (item.AccountPosition != null)
                {
                    List<string> accountLeases;
                    lock (session.SyncRoot)
                    {
                        accountLeases = session.LeaseIds.ToList();
                    }
                    await DispatchAsync(accountLeases, hd.jz.Fi(), item.AccountPosition);
                }
                else if (item.MinuteBar != null)
                {
                    await DispatchAsync(session, item.MinuteBar);
                }
                else if (item.Fault != null)
                {
                    await DispatchAsync(session, item.Fault);
                }
                else if (item.AlpacaMarketDataConfirmation != null)
                {
                    await ConfirmAlpacaMarketDataAsync(session, item.TargetLeaseId);
                    // Signalled only after the confirmation call has returned.
                    item.AlpacaMarketDataConfirmation.TrySetResult();
                }
                else if (item.SpotSubscriptionRestored != null)
                {
                    await DispatchAsync(session, item.SpotSubscriptionRestored);
                }
                else if (item.TransportState != null)
                {
                    await DispatchAsync(session, item.TransportState, item.TargetLeaseId);
                }
                else if (item.DeliveryBarrier != null)
                {
                    // This carries no payload; because events run one at a time, completing it
                    // tells a waiter that every event queued before it has been handled.
                    item.DeliveryBarrier.TrySetResult();
                }
                else
                {
                    // An event with no payload set counts as a failure, so the catch below records
                    // it and the pump ends.
                    throw new InvalidDataException(hd.jz.GX());
                }

                // Reached only after a successful dispatch, so a throwing event leaves the counter
                // unchanged; a count already at zero or below is treated as a mismatch and stops
                // the pump.
                if (item.BlocksMutationAuthority)
                {
                    lock (session.MutationDispatchRoot)
                    {
                        if (session.PendingMutationDispatches <= 0)
                        {
                            throw new InvalidDataException(hd.jz.Gx());
                        }
                        session.PendingMutationDispatches--;
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception of the recorded fault, and
                // returning stops all later events for this session.
                item.Completion?.TrySetException(ex);
                string eventType = item.Describe();
                RecordTransportFault(session, eventType, new InvalidOperationException(string.Concat(hd.jz.GY(), eventType, hd.jz.aE()), ex));
                return;
            }
        }
    }
}
