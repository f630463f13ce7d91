/*
 * Removes spot symbol subscriptions held by the lease of a broker relay session, returning null on
 * every path. Per-symbol locks and the relay's subscription gate serialize the change with other
 * subscription operations. The broker client is asked to unsubscribe only the symbols this lease
 * is the last subscriber of. The lease's symbol set and the shared subscriber counts are then
 * updated.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Security;
using BrokerManager.Models;
using System.Threading.Channels;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Events;
using WELVORO.CTrader;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task<JsonNode?> UnsubscribeBrokerSessionSymbolsAsync(
        BrokerRelayClientSession session,
        string requestBody,
        JsonNode payload,
        CancellationToken cancellationToken)
    {
        var (brokerSession, relayState) = BindBrokerRelayOperation(session, requestBody);
        var request = DeserializePayload<LiveBrokerSubscribeRequest>(
            payload,
            LiveBrokerJson.Context.LiveBrokerSubscribeRequest);
        // Keeps only positive ids, once each, so [5, 5, -1, 7] becomes [5, 7]; an empty result
        // means there is nothing to do.
        var symbolIds = request.SymbolIds.Where(static id => id > 0).Distinct().ToList();
        if (symbolIds.Count == 0)
        {
            return null;
        }

        // Symbol locks are taken before the gate and held until the method ends, so both cover the
        // broker call.
        using var symbolLocks = await AcquireSymbolLocksAsync(relayState, symbolIds, cancellationToken);
        await relayState.SubscriptionOperationGate.WaitAsync(cancellationToken);
        try
        {
            EnsureBrokerRelayOperationActive(session, brokerSession, relayState);
            List<long> previouslySubscribedSymbolIds;
            List<long> requiresBrokerUnsubscribe;
            lock (relayState.SyncRoot)
            {
                if (!relayState.SymbolSubscriptionsByLease.TryGetValue(brokerSession.LeaseId, out var leaseSymbols))
                {
                    return null;
                }

                previouslySubscribedSymbolIds = symbolIds.Where(leaseSymbols.Contains).ToList();
                // A count of one or less means this lease is the last subscriber; an id missing
                // from the counts is never sent to the broker.
                requiresBrokerUnsubscribe = previouslySubscribedSymbolIds
                    .Where(id => relayState.SymbolSubscriberCounts.TryGetValue(id, out var subscriberCount) && subscriberCount <= 1)
                    .ToList();
            }

            if (requiresBrokerUnsubscribe.Count > 0)
            {
                // Runs outside SyncRoot; if it throws, the lease and counts stay unchanged.
                await relayState.BrokerClient.UnsubscribeSpotsAsync(requiresBrokerUnsubscribe, cancellationToken);
            }

            lock (relayState.SyncRoot)
            {
                // Looked up again because SyncRoot was released during the broker call; a lease
                // that is gone by now is an error.
                if (!relayState.SymbolSubscriptionsByLease.TryGetValue(brokerSession.LeaseId, out var leaseSymbols))
                {
                    throw new InvalidOperationException($"Subscription lease '{brokerSession.LeaseId}' is not active.");
                }

                foreach (var symbolId in previouslySubscribedSymbolIds)
                {
                    leaseSymbols.Remove(symbolId);
                    if (!relayState.SymbolSubscriberCounts.TryGetValue(symbolId, out var count))
                    {
                        continue;
                    }

                    // A count of 3 becomes 2, while a count of 1 drops the entry, matching the ids
                    // sent to the broker.
                    if (count <= 1)
                    {
                        relayState.SymbolSubscriberCounts.Remove(symbolId);
                    }
                    else
                    {
                        relayState.SymbolSubscriberCounts[symbolId] = count - 1;
                    }
                }
            }
        }
        finally
        {
            relayState.SubscriptionOperationGate.Release();
        }

        return null;
    }
}
