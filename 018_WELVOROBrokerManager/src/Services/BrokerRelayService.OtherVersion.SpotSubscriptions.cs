/*
 * Subscribes a client lease to spot prices on a shared broker connection, keeping a per-symbol
 * subscriber count so the broker is asked only for symbols no lease yet watches. Requested ids are
 * filtered, then per-symbol locks and the connection's subscription gate are taken before the
 * subscription state is read under SyncRoot. The broker is called, and afterwards the lease's
 * symbol set and the counts are updated.
 */
using System.Text.Json.Nodes;
using WELVORO.Core.LiveBroker;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
    {
        public async Task<JsonNode?> SubscribeSpotsAsync(BrokerRelayClientSession session, string methodRaw, JsonNode payloadNode, CancellationToken cancellationToken)
        {
            var request = DeserializePayload(payloadNode, LiveBrokerJson.Default.LiveBrokerSubscribeRequest);
            var (lease, connection) = ResolveLeaseConnection(session, methodRaw);
            // Non-positive ids are dropped and duplicates removed, so [5, 5, 0, 7] becomes [5, 7].
            // An empty result returns before any lock is taken.
            var symbolIds = request.SymbolIds.Where(symbolId => symbolId > 0).Distinct().ToList();
            if (symbolIds.Count == 0)
            {
                return null;
            }

            using var symbolLocks = await AcquireSymbolLocksAsync(connection, symbolIds, cancellationToken);
            await connection.SubscriptionOperationGate.WaitAsync(cancellationToken);
            try
            {
                EnsureSubscriptionSessionActive(session, lease, connection);

                List<long> newSymbolIds;
                List<long> symbolIdsToSubscribe;
                lock (connection.SyncRoot)
                {
                    connection.SymbolSubscriptionsByLease.TryGetValue(lease.LeaseId, out var leaseSymbols);
                    // If the lease holds {5} and the counts hold {7: 2}, a request for [5, 7, 9]
                    // gives new ids [7, 9] and subscribes only [9].
                    newSymbolIds = symbolIds.Where(symbolId => leaseSymbols is null || !leaseSymbols.Contains(symbolId)).ToList();
                    symbolIdsToSubscribe = newSymbolIds
                        .Where(symbolId => !connection.SymbolSubscriberCounts.TryGetValue(symbolId, out var count) || count <= 0)
                        .ToList();
                }

                using var pendingSubscription = symbolIdsToSubscribe.Count > 0
                    ? BeginPendingSpotSubscription(connection, symbolIdsToSubscribe)
                    : null;

                if (symbolIdsToSubscribe.Count > 0)
                {
                    // If this call throws, the counts below are never updated, and the finally
                    // block still releases the gate.
                    await connection.BrokerClient.SubscribeSpotsAsync(symbolIdsToSubscribe, request.IncludeTimestamp, cancellationToken);
                }

                lock (connection.SyncRoot)
                {
                    if (!connection.SymbolSubscriptionsByLease.TryGetValue(lease.LeaseId, out var leaseSymbols))
                    {
                        // The lease may have had no set at the first read, so it is looked up
                        // again and created here.
                        leaseSymbols = new HashSet<long>();
                        connection.SymbolSubscriptionsByLease[lease.LeaseId] = leaseSymbols;
                    }

                    foreach (var symbolId in newSymbolIds)
                    {
                        leaseSymbols.Add(symbolId);
                        var subscriberCount = connection.SymbolSubscriberCounts.TryGetValue(symbolId, out var count) ? count : 0;
                        // With the example above, the count for 7 goes from 2 to 3 and the count
                        // for 9 goes from 0 to 1.
                        connection.SymbolSubscriberCounts[symbolId] = subscriberCount + 1;
                    }
                }
            }
            finally
            {
                connection.SubscriptionOperationGate.Release();
            }

            return null;
        }
}
