/*
 * Stops minute-bar streaming for a client lease by filtering the requested symbol ids, finding the
 * lease's broker session, and working under that session's subscription gate. The lease's symbol
 * set and the per-symbol subscriber counts are read under SyncRoot to pick which symbols have no
 * other holder. Only those are sent to the broker, with no lock held. The books are then updated
 * under SyncRoot again.
 */
using WELVORO.Core.LiveBroker;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// Releases minute-bar symbols held by a client's lease while holding the
    /// broker session's subscription gate. The broker is asked to stop
    /// streaming the selected symbols, after which the lease and the
    /// per-symbol subscriber counts are updated.
    /// </summary>
    async Task<JsonNode?> UnsubscribeMinuteBarsAsync(
        BrokerRelayClientSession session,
        string requestId,
        JsonNode payload,
        CancellationToken ct)
    {
        LiveBrokerSubscribeRequest subscription = DeserializePayload<LiveBrokerSubscribeRequest>(
            payload,
            "SubscribeMinuteBars requires a subscription payload.");
        // Drops non-positive ids and duplicates, so [5, 5, 0, 7] becomes [5, 7].
        List<long> requestedSymbolIds = subscription.SymbolIds
            .Where(static id => id > 0)
            .Distinct()
            .ToList();

        (LiveBrokerSubscriptionLease lease, BrokerSession brokerSession) =
            ObtainBrokerSessionForLease(session, requestId);
        // Only broker clients that implement the minute-bar stream interface can take this
        // request.
        if (brokerSession.BrokerClient is not ILiveBrokerMinuteBarStream minuteBarClient)
        {
            throw new InvalidOperationException(
                $"Broker '{brokerSession.ConnectRequest.ProviderId}' does not support minute-bar subscriptions.");
        }

        // The gate serializes subscription operations on this broker session, and the finally
        // block always releases it.
        await brokerSession.SubscriptionOperationGate.WaitAsync(ct);
        try
        {
            ReplaceMinuteBarSubscriber(session, lease, brokerSession);

            List<long> leaseSymbols;
            List<long> symbolIdsToRemove;
            lock (brokerSession.SyncRoot)
            {
                if (!brokerSession.MinuteBarSubscriptionsByLease.TryGetValue(
                    lease.LeaseId,
                    out HashSet<long>? leaseSymbolIds))
                {
                    // A lease with no minute-bar entry holds nothing, so there is nothing to
                    // release.
                    return null;
                }

                leaseSymbols = requestedSymbolIds
                    .Where(leaseSymbolIds.Contains)
                    .ToList();
                // A count of 1 means this lease is the last holder, and a missing count reads as
                // 0. Either way the symbol leaves the broker stream, while a count of 3 keeps it
                // streaming.
                symbolIdsToRemove = leaseSymbols
                    .Where(symbolId => brokerSession.MinuteBarSubscriberCounts.GetValueOrDefault(symbolId) <= 1)
                    .ToList();
            }

            if (symbolIdsToRemove.Count > 0)
            {
                await minuteBarClient.UnsubscribeMinuteBarsAsync(symbolIdsToRemove, ct);
            }

            lock (brokerSession.SyncRoot)
            {
                // The lease is looked up again because the map could change while the broker call
                // was awaited.
                if (!brokerSession.MinuteBarSubscriptionsByLease.TryGetValue(
                    lease.LeaseId,
                    out HashSet<long>? leaseSymbolIds))
                {
                    // The lease may be removed while the broker call is awaiting above.
                    throw new InvalidOperationException(
                        $"Broker lease '{lease.LeaseId}' disappeared while minute-bar subscriptions were being added.");
                }

                foreach (long symbolId in leaseSymbols)
                {
                    leaseSymbolIds.Remove(symbolId);
                    // For example, 2 becomes 1 and is stored, while 1 becomes 0 and the entry is
                    // removed.
                    int count = brokerSession.MinuteBarSubscriberCounts
                        .GetValueOrDefault(symbolId) - 1;
                    if (count <= 0)
                    {
                        brokerSession.MinuteBarSubscriberCounts.Remove(symbolId);
                    }
                    else
                    {
                        brokerSession.MinuteBarSubscriberCounts[symbolId] = count;
                    }
                }
            }

            // The response has no body whether or not any symbols were released.
            return null;
        }
        finally
        {
            brokerSession.SubscriptionOperationGate.Release();
        }
    }
}
