/*
 * Acquires a market data subscription on one instrument for a client lease, sharing one upstream
 * broker subscription among the leases on a relay. Each call holds the relay's subscription gate
 * throughout: it reconciles the session's requests, snapshots the instrument's state under
 * SyncRoot, makes any broker calls without the lock, then re-locks to commit reference counts,
 * depth and the lease's request.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using WELVORO.BrokerManager.Options;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Simulation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task<JsonNode?> AcquireMarketDataSymbolAsync(
        BrokerRelayClientSession session,
        BrokerRelaySharedSubscriptionState sharedState,
        BrokerRelayMarketDepthScope scope,
        RelayMarketDataKind kind,
        long instrumentId,
        BrokerRelayMarketDepthRequest requested,
        CancellationToken cancellationToken)
    {
        var operation = GetSubscriptionOperation(sharedState, kind);
        await sharedState.SubscriptionOperationGate.WaitAsync(cancellationToken);
        try
        {
            ReconcileMarketDepthRequests(session, scope, sharedState);
            bool alreadyRequestedByLease;
            BrokerRelayMarketDepthSymbolState? existing;
            lock (sharedState.SyncRoot)
            {
                alreadyRequestedByLease = operation.ByLease.TryGetValue(scope.LeaseId, out var leaseRequests) && leaseRequests.ContainsKey(instrumentId);
                existing = operation.Symbols.TryGetValue(instrumentId, out var current) ? current.Snapshot() : null;
            }
            var upstreamRefDelta = 0;
            var levels = existing?.Levels ?? 0;
            var ordersPerLevel = existing?.OrdersPerLevel ?? 0;
            // With no live upstream subscription, subscribes at the larger of the requested depth
            // and any depth still recorded. For example, stored 10 levels with zero refs and a
            // request for 5 levels subscribes at 10.
            if (existing == null || existing.UpstreamRefs == 0)
            {
                var effective = new BrokerRelayMarketDepthRequest(
                    Math.Max(requested.Levels, levels),
                    Math.Max(requested.OrdersPerLevel, ordersPerLevel));
                await SubscribeBrokerMarketDataAsync(sharedState.BrokerClient, kind, instrumentId, effective, cancellationToken);
                upstreamRefDelta = 1;
                levels = effective.Levels;
                ordersPerLevel = effective.OrdersPerLevel;
            }
            else if (requested.Levels > existing.Levels || requested.OrdersPerLevel > existing.OrdersPerLevel)
            {
                var effective = new BrokerRelayMarketDepthRequest(
                    Math.Max(requested.Levels, existing.Levels),
                    Math.Max(requested.OrdersPerLevel, existing.OrdersPerLevel));
                await SubscribeBrokerMarketDataAsync(sharedState.BrokerClient, kind, instrumentId, effective, cancellationToken);
                upstreamRefDelta = 1;
                levels = effective.Levels;
                ordersPerLevel = effective.OrdersPerLevel;
                try
                {
                    // The deeper subscription replaces the previous one upstream.
                    await ReleaseSupersededBrokerMarketDataAsync(sharedState.BrokerClient, kind, instrumentId, cancellationToken);
                    // Once the old subscription is released, the net upstream count is unchanged.
                    // For example, existing 10/0 and a request for 20/5 subscribes at 20/5, and
                    // UpstreamRefs stays 1, or becomes 2 if the release failed.
                    upstreamRefDelta = 0;
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failed release is only logged, and the extra ref stays counted. If
                    // cancellation was requested, the exception propagates and the commit below
                    // does not run.
                    _logger.LogWarning(
                        ex,
                        "Failed to release superseded {MarketDataKind} subscription for instrument {InstrumentId} on relay {RelayKey}.",
                        MarketDataKindName(kind),
                        instrumentId,
                        sharedState.Key);
                }
            }
            lock (sharedState.SyncRoot)
            {
                if (!operation.Symbols.TryGetValue(instrumentId, out var entry))
                {
                    entry = new BrokerRelayMarketDepthSymbolState();
                    operation.Symbols[instrumentId] = entry;
                }
                entry.UpstreamRefs += upstreamRefDelta;
                entry.Levels = Math.Max(entry.Levels, levels);
                entry.OrdersPerLevel = Math.Max(entry.OrdersPerLevel, ordersPerLevel);
                // LeaseCount counts distinct leases per instrument, so a repeat request from the
                // same lease does not raise it; that lease's stored request is simply overwritten.
                if (!alreadyRequestedByLease)
                {
                    entry.LeaseCount++;
                }
                if (!operation.ByLease.TryGetValue(scope.LeaseId, out var requests))
                {
                    requests = new Dictionary<long, BrokerRelayMarketDepthRequest>();
                    operation.ByLease[scope.LeaseId] = requests;
                }
                // Stores the lease's own requested depth, not the effective upstream depth.
                requests[instrumentId] = requested;
            }
        }
        finally
        {
            sharedState.SubscriptionOperationGate.Release();
        }
        return null;
    }
}
