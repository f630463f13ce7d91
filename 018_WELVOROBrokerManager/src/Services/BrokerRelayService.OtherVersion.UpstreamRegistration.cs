/*
 * Helpers for upstream registrations: they build reconnect responses carrying the upstream
 * generation, which is read under that upstream's lock. They also check that a lease is still
 * bound to its session and upstream, gate time-in-force orders on what the backend supports, and
 * list the capabilities a client advertises. The lease check throws InvalidOperationException when
 * a binding no longer matches.
 */
using System.Text.Json.Nodes;
using WELVORO.Alpaca;
using WELVORO.Core.LiveBroker;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private static JsonNode BuildReconnectUpstreamResponse(bool reconnected, bool throttled, UpstreamRegistration upstream)
    {
        return LiveBrokerJson.SerializeToNode(new LiveBrokerReconnectUpstreamResponse
        {
            Reconnected = reconnected,
            Throttled = throttled,
            UpstreamGeneration = ReadUpstreamGeneration(upstream)
        });
    }

    private static long ReadUpstreamGeneration(UpstreamRegistration upstream)
    {
        // The generation is read under UpstreamStateSync, so it is never read while another holder
        // of that lock is changing it.
        lock (upstream.UpstreamStateSync)
        {
            return upstream.UpstreamGeneration;
        }
    }

    private void EnsureLeaseBindingCurrent(BrokerRelayClientSession session, LeaseRegistration lease, UpstreamRegistration upstream)
    {
        // These are reference checks, not id checks: a different lease object stored under the
        // same id, or a lease now held by another session, fails here.
        if (!vb.TryGetValue(lease.LeaseId, out var registeredLease)
            || !ReferenceEquals(registeredLease, lease)
            || !ReferenceEquals(registeredLease.Session, session))
        {
            throw new InvalidOperationException("Live-broker lease '" + lease.LeaseId + "' is no longer owned by this session.");
        }

        // The lease's SharedKey must still resolve to this exact upstream instance, so an upstream
        // replaced under that key makes the lease stale.
        if (!va.TryGetValue(lease.SharedKey, out var registeredUpstream)
            || !ReferenceEquals(registeredUpstream, upstream))
        {
            throw new InvalidOperationException("Live-broker lease '" + lease.LeaseId + "' is no longer bound to the active upstream.");
        }
    }

    private static ILiveBrokerTimeInForceOrders? RequireTimeInForceSupport(IRelayUpstreamClient client, string? timeInForce, BrokerEntryProtection? entryProtection)
    {
        // A null time-in-force returns null before entry protection or client support is checked.
        if (timeInForce is null)
        {
            return null;
        }

        if (entryProtection is not null)
        {
            throw new NotSupportedException("Adapter-owned entry protection is not supported for this live-broker backend.");
        }

        if (client is not ILiveBrokerTimeInForceOrders tifClient)
        {
            throw new NotSupportedException($"Time-in-force '{timeInForce}' is not supported for this live-broker backend.");
        }

        // The comparison is ordinal, so "gtc" does not match "GTC".
        if (!tifClient.SupportedTimeInForce.Contains(timeInForce, StringComparer.Ordinal))
        {
            throw new NotSupportedException($"Time-in-force '{timeInForce}' is not supported for this live-broker backend.");
        }

        return tifClient;
    }

    private static List<string>? BuildSupportedCapabilities(IRelayUpstreamClient client)
    {
        var capabilities = BuildBaseCapabilities(client) ?? new List<string>();
        if (LiveBrokerCapabilities.TryGet<ILiveBrokerAccountPositions>(client, out var accountPositions))
        {
            capabilities.Add("AccountPositionsSnapshot");
            // If positions are not pushed, only the snapshot capability is listed.
            if (accountPositions.PushesAccountPositions) capabilities.Add("AccountPositions");
        }
        if (LiveBrokerCapabilities.Supports<ILiveBrokerOwnedExitOrderProbe>(client)) capabilities.Add("OwnedExitOrderProbe");
        if (LiveBrokerCapabilities.Supports<ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>>(client)) capabilities.Add("OwnedProtectionAmend");
        // An empty list becomes null, so a client with no capabilities yields null rather than an
        // empty list.
        return capabilities.Count == 0 ? null : capabilities;
    }
}
