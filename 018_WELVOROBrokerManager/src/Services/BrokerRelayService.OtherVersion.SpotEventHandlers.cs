using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// Relays a recovered symbol subscription to the leases that requested that symbol on the broker connection.
    /// </summary>
    /// <param name="arg">Recovered symbol subscription restoration event from a supported broker adapter.</param>
    /// <param name="broker">Relay state of the broker connection the event came from.</param>
    /// <returns>A task that completes after matching subscribers receive the relay payload.</returns>
    private async Task HandleSpotSubscriptionRestoredAsync(LiveBrokerSpotSubscriptionRestoredEvent arg, hu broker)
    {
        List<string> leaseIds;
        // The gate is awaited before SyncRoot is taken and released in the finally block, so a
        // throwing query cannot leave it held and block later subscription operations.
        await broker.SubscriptionOperationGate.WaitAsync();

        try
        {
            lock (broker.SyncRoot)
            {
                // ToList copies the matching lease ids inside the lock, because C# allows no await
                // inside a lock and the relay below must run unlocked.
                leaseIds = broker.SymbolSubscriptionsByLease.Where(lease => lease.Value.Contains(arg.SymbolId)).Select(lease => lease.Key).ToList();
            }
        }
        finally
        {
            broker.SubscriptionOperationGate.Release();
        }

        await A<LiveBrokerSpotSubscriptionRestoredEvent>(leaseIds, hd.jz.FH(), arg);
    }

    /// <summary>
    /// Relays a spot quote to the leases that requested the same symbol on the broker connection.
    /// </summary>
    /// <param name="spotEvent">Spot quote event from the broker.</param>
    /// <param name="broker">Relay state of the broker connection the event came from.</param>
    /// <returns>A task that completes after matching subscribers receive the relay payload.</returns>
    private async Task HandleSpotEventAsync(ProtoOASpotEvent spotEvent, hu broker)
    {
        List<string> leaseIds;
        // Only SyncRoot is taken here, not the subscription gate.
        lock (broker.SyncRoot)
        {
            leaseIds = broker.SymbolSubscriptionsByLease.Where(lease => lease.Value.Contains(spotEvent.SymbolId)).Select(lease => lease.Key).ToList();
        }

        if (vf.TryAdd(spotEvent.SymbolId, (byte)0))
        {
            uz.LogInformation(hd.jz.Fp(), broker.Key, spotEvent.SymbolId, leaseIds.Count);
        }

        await A(leaseIds, hd.jz.at(), A<ProtoOASpotEvent>(spotEvent));
    }

    /// <summary>
    /// Errors passing the check below are only logged at debug level and never relayed.
    /// </summary>
    private async Task HandleOrderErrorEventAsync(ProtoOAOrderErrorEvent errorEvent, hu broker)
    {
        if (A(errorEvent))
        {
            uz.LogDebug(hd.jz.FP(), broker.Key, errorEvent.ErrorCode, errorEvent.Description);
            return;
        }

        // Unlike quotes, this passes the whole broker state rather than a lease list.
        await A<ProtoOAOrderErrorEvent>(broker, hd.jz.FJ(), errorEvent);
    }
}
