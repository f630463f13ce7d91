/*
 * Handles a client's connect and lease-release requests for the broker relay. A connect must carry
 * exactly the supported protocol version; otherwise the rejection is logged, recorded as a relay
 * event and thrown. An accepted connect creates a pending lease and attaches it to a shared
 * upstream connection, retrying if that upstream is swapped out concurrently. It then returns a
 * response holding the upstream's generation and connected flag. The per-lease subscription maps
 * on an upstream are only touched under its SyncRoot. A release detaches the lease from the
 * session first, then releases it.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.LiveBroker.Models;
using WELVORO.Core.Messages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task<JsonNode?> HandleConnectAsync(
        BrokerRelayClientSession session,
        JsonNode? payload,
        CancellationToken ct)
    {
        // Deserialization happens before any check, so a payload that cannot be read fails before
        // anything is logged or recorded.
        LiveBrokerConnectRequest request = DeserializePayload<LiveBrokerConnectRequest>(payload, "connect");
        if (!request.ProtocolVersion.HasValue)
        {
            _logger.LogWarning(
                "Rejected connect request without protocol version. AcceptedProtocol={AcceptedProtocol} Session={Session}",
                LiveBrokerProtocol.Version,
                session.ConnectionId);
            const string missingVersionReason = "Legacy BrokerRelay connect contract rejected: missing protocol version";
            await RecordRelayEventAsync(
                "BrokerRelay",
                "ConnectRejected",
                missingVersionReason,
                session.ConnectionId,
                null, null, null, null,
                null, missingVersionReason, null, null,
                null);
            throw new InvalidOperationException($"{missingVersionReason}. Supported version: {LiveBrokerProtocol.Version}.");
        }

        // The version must match exactly; an older or newer version is rejected the same way.
        if (request.ProtocolVersion.Value != LiveBrokerProtocol.Version)
        {
            _logger.LogWarning(
                "Rejected connect request with unsupported protocol version. RequestedProtocol={RequestedProtocol} AcceptedProtocol={AcceptedProtocol} Session={Session}",
                request.ProtocolVersion.Value,
                LiveBrokerProtocol.Version,
                session.ConnectionId);
            string rejectionMessage = $"Unsupported BrokerRelay protocol version '{request.ProtocolVersion.Value}'. Supported version: {LiveBrokerProtocol.Version}.";
            await RecordRelayEventAsync(
                "BrokerRelay",
                "ConnectRejected",
                rejectionMessage,
                session.ConnectionId,
                null, null, null, null,
                null, rejectionMessage, null, null,
                null);
            throw new InvalidOperationException(rejectionMessage);
        }

        ValidateConnectRequest(request);
        // The "N" format gives 32 hex digits with no hyphens.
        string leaseId = Guid.NewGuid().ToString("N");
        // SharedKey stays empty until an upstream is attached successfully, and is filled in after
        // the retry loop.
        var pendingLease = new PendingLease
        {
            LeaseId = leaseId,
            SharedKey = string.Empty,
            Session = session,
            MarketDataOnly = request.MarketDataOnly
        };

        // If the id is already present, the connect fails before any upstream is acquired.
        if (!_pendingLeases.TryAdd(leaseId, pendingLease))
        {
            throw new InvalidOperationException("BrokerRelay lease already exists.");
        }

        BrokerRelayUpstreamConnection upstream;
        try
        {
            int attempt = 0;
            while (true)
            {
                upstream = await AcquireSharedUpstreamAsync(request, ct);

                lock (upstream.SyncRoot)
                {
                    // A closing upstream fails the connect outright instead of being retried; the
                    // catch below removes the pending lease.
                    if (Volatile.Read(ref upstream.Closing) != 0)
                    {
                        throw new InvalidOperationException($"BrokerRelay shared upstream '{upstream.Key}' is closing.");
                    }

                    upstream.LeaseIds.Add(leaseId);
                    // Empty symbol and minute-bar sets are created only when missing, so existing
                    // entries for this lease are not overwritten.
                    if (!upstream.SymbolSubscriptionsByLease.ContainsKey(leaseId))
                    {
                        upstream.SymbolSubscriptionsByLease[leaseId] = new HashSet<long>();
                    }

                    if (!upstream.MinuteBarSubscriptionsByLease.ContainsKey(leaseId))
                    {
                        upstream.MinuteBarSubscriptionsByLease[leaseId] = new HashSet<long>();
                    }
                }

                // This check runs outside the lock. It confirms the upstream is still the one
                // registered under its key. If another instance replaced it meanwhile, the lease
                // is attached to a stale connection and must be undone.
                if (_upstreamConnections.TryGetValue(upstream.Key, out BrokerRelayUpstreamConnection? current)
                    && ReferenceEquals(current, upstream))
                {
                    break;
                }

                // The rollback clears every per-lease map, including depth, market-by-order and
                // trade-print entries, so the stale upstream keeps nothing for this lease.
                lock (upstream.SyncRoot)
                {
                    upstream.LeaseIds.Remove(leaseId);
                    upstream.SymbolSubscriptionsByLease.Remove(leaseId);
                    upstream.MinuteBarSubscriptionsByLease.Remove(leaseId);
                    upstream.DepthSubscriptions.ByLease.Remove(leaseId);
                    upstream.MarketByOrderSubscriptions.ByLease.Remove(leaseId);
                    upstream.TradePrintSubscriptions.ByLease.Remove(leaseId);
                }

                attempt++;
                // For example, if the first five attaches each land on a replaced upstream,
                // attempt becomes 5 and the connect gives up.
                if (attempt >= 5)
                {
                    throw new InvalidOperationException($"BrokerRelay shared upstream '{upstream.Key}' was replaced while the lease was attaching.");
                }
            }
        }
        catch
        {
            // Any failure during attachment, cancellation included, drops the pending lease before
            // rethrowing, so a failed connect leaves no entry behind.
            _pendingLeases.TryRemove(leaseId, out _);
            throw;
        }

        pendingLease.SharedKey = upstream.Key;

        session.AddLease(leaseId);

        long generation;
        bool upstreamConnected;
        // The generation and connected flag are read under the same lock, so the response reports
        // a pair from a single upstream state.
        lock (upstream.UpstreamStateSync)
        {
            generation = upstream.UpstreamGeneration;
            upstreamConnected = upstream.UpstreamConnected;
        }

        // The hook is copied to a local before the null check, so it cannot change between the
        // check and the call.
        Func<Task>? afterConnectSnapshot = AfterConnectSnapshotForTesting;
        if (afterConnectSnapshot != null)
        {
            await afterConnectSnapshot();
        }

        // The provider id is normalized, and the capabilities come from the attached upstream's
        // broker client, not from the request.
        var response = new LiveBrokerConnectResponse
        {
            ProtocolVersion = LiveBrokerProtocol.Version,
            LeaseId = leaseId,
            SharedKey = upstream.Key,
            ProviderId = TradingVenueIds.Normalize(request.ProviderId),
            AccountId = request.AccountId,
            AccountCode = request.AccountCode,
            IsDemo = request.IsDemo,
            SimulationMode = request.Simulation?.Mode,
            EntryProtectionCapabilities = upstream.BrokerClient.EntryProtectionCapabilities,
            UpstreamGeneration = generation,
            UpstreamConnected = upstreamConnected,
            SupportedCapabilities = ResolveCapabilities(upstream.BrokerClient)
        };
        // The lease event is recorded only after the lease is attached and the response is built.
        await RecordRelayEventAsync(
            "BrokerRelayLease",
            "LeaseConnected",
            "Client lease connected.",
            session.ConnectionId,
            leaseId,
            upstream.Key,
            null, null,
            null, null, null, null,
            SerializeSimulationLogDetails(request));
        return LiveBrokerJson.SerializeToNode(response);
    }

    private async Task<JsonNode?> HandleLeaseReleaseAsync(
        BrokerRelayClientSession session,
        string leaseId,
        CancellationToken ct)
    {
        // Null, empty or whitespace-only ids are rejected before the session or any lease state is
        // touched.
        if (string.IsNullOrWhiteSpace(leaseId))
        {
            throw new InvalidOperationException("BrokerRelay lease id is required.");
        }

        // The lease is detached from the session before it is released, and a successful release
        // sends back a null payload.
        DetachLeaseFromSession(leaseId, session);
        await ReleaseLeaseAsync(leaseId, ct);
        return null;
    }
}
