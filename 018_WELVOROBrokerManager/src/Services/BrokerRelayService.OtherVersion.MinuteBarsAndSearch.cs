/*
 * Handles three relay requests made against a client lease: subscribing to minute bars, setting
 * resize protection and searching symbols, each first resolving the lease to its broker
 * connection. Minute-bar subscriptions are counted per symbol across the leases sharing a
 * connection, so the broker stream is only asked for symbols that no lease holds yet.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task<JsonNode> SubscribeMinuteBarsAsync(BrokerRelayClientSession session, string leaseId, JsonNode payload, CancellationToken cancellationToken)
    {
        var (lease, connection) = this.ResolveLease(session, leaseId);
        var stream = (connection.BrokerClient as ILiveBrokerMinuteBarStream) ?? throw new InvalidOperationException(RelayStrings.MinuteBarStreamUnsupportedPrefix + connection.ConnectRequest.ProviderId + RelayStrings.MinuteBarStreamUnsupportedSuffix);
        var request = ReadRequest<LiveBrokerSubscribeRequest>(payload, RelayStrings.SubscribeRequestName);
        // Non-positive ids are dropped and duplicates removed, so [5, 0, 5, 7] becomes [5, 7]; if
        // none remain, nothing is subscribed.
        var symbolIds = request.SymbolIds.Where(symbolId => symbolId > 0).Distinct().ToList();
        if (symbolIds.Count == 0)
        {
            return null;
        }

        // The gate serializes subscription changes on this connection across the awaited broker
        // call, while the lock only guards the in-memory reads and writes.
        await connection.SubscriptionOperationGate.WaitAsync(cancellationToken);
        try
        {
            // The lease is checked again after waiting, since it may have ended while queued.
            this.EnsureLeaseActive(session, lease, connection);
            List<long> addedIds;
            List<long> newIds;
            lock (connection.SyncRoot)
            {
                connection.MinuteBarSubscriptionsByLease.TryGetValue(lease.LeaseId, out var existing);
                // If this lease holds {5}, another lease holds {7}, and the request is [5, 7, 9],
                // then addedIds is [7, 9] and newIds is [9].
                addedIds = symbolIds
                    .Where(symbolId => existing == null || !existing.Contains(symbolId))
                    .ToList();
                newIds = addedIds
                    .Where(symbolId => connection.MinuteBarSubscriberCounts.GetValueOrDefault(symbolId) == 0)
                    .ToList();
            }

            if (newIds.Count > 0)
            {
                await stream.SubscribeMinuteBarsAsync(newIds, cancellationToken);
            }

            // Sets and counts are only updated after the broker call returns; if it throws, they
            // stay unchanged and the gate is still released.
            lock (connection.SyncRoot)
            {
                if (!connection.MinuteBarSubscriptionsByLease.TryGetValue(lease.LeaseId, out var subscriptions))
                {
                    subscriptions = new HashSet<long>();
                    connection.MinuteBarSubscriptionsByLease[lease.LeaseId] = subscriptions;
                }

                foreach (var symbolId in addedIds)
                {
                    subscriptions.Add(symbolId);
                    connection.MinuteBarSubscriberCounts[symbolId] = connection.MinuteBarSubscriberCounts.GetValueOrDefault(symbolId) + 1;
                }
            }
        }
        finally
        {
            connection.SubscriptionOperationGate.Release();
        }

        return null;
    }

    private async Task<JsonNode> SetResizeProtectionPolicyAsync(BrokerRelayClientSession session, string leaseId, JsonNode payload, CancellationToken cancellationToken)
    {
        var (lease, connection) = this.ResolveLease(session, leaseId);
        // Market-data-only leases get the same null reply without any policy change.
        if (lease.MarketDataOnly)
        {
            return null;
        }

        var request = ReadRequest<LiveBrokerSetResizeProtectionPolicyRequest>(payload, RelayStrings.ResizeProtectionRequestName);
        await this.ApplyResizeProtectionAsync(connection, request.Enabled, cancellationToken);
        return null;
    }

    private async Task<JsonNode> SearchSymbolsAsync(BrokerRelayClientSession session, string leaseId, JsonNode payload, CancellationToken cancellationToken)
    {
        var (_, connection) = this.ResolveLease(session, leaseId);
        var source = RequireBrokerCapability<ILiveBrokerSymbolSearchSource>(connection, RelayStrings.SymbolSearchCapability);
        var request = ReadRequest<LiveBrokerSymbolSearchRequest>(payload, RelayStrings.SymbolSearchRequestName);
        request.Validate();

        var results = await source.SearchSymbolsAsync(request.Query, request.AssetClass, cancellationToken).ConfigureAwait(false);
        // The response carries at most 5000 symbols from the source.
        return LiveBrokerJson.SerializeToNode(new LiveBrokerSymbolSearchResponse
        {
            Symbols = results.Take(5000).ToArray(),
        });
    }
}
