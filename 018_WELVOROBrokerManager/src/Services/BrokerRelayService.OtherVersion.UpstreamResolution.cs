/*
 * Handles relay requests that act on a client's resolved upstream broker session: ensuring it is
 * connected, forcing a reconnect, resolving a market-data route and searching symbols. Each
 * handler first calls ResolveUpstream with the session and correlation id, then works on the
 * returned RelayUpstream. A forced reconnect waits on a per-key semaphore from GetUpstreamLock,
 * bounded by UpstreamReconnectTimeout. It also skips repeat reconnects within
 * ForcedReconnectCooldown, using a per-upstream timestamp guarded by UpstreamStateSync. The
 * capability handlers obtain the needed interface through RequireCapability, then deserialize and
 * validate the payload and serialize the response.
 */
using System.IO;
using System.Text.Json.Nodes;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// Runs ReconnectAsync through RunUpstreamOperationAsync under the "ensure_connected" label and
    /// always returns null, so callers get no result payload.
    /// </summary>
    private async Task<JsonNode?> EnsureConnectedAsync(
        BrokerRelayClientSession? session,
        string correlationId,
        CancellationToken requestAborted)
    {
        (RelayRequest request, RelayUpstream upstream) = ResolveUpstream(session, correlationId);

        await RunUpstreamOperationAsync(
            session,
            request,
            upstream,
            "ensure_connected",
            requestAborted,
            cancellationToken => upstream.BrokerClient.ReconnectAsync(cancellationToken));

        // Reached only when the operation did not throw, so failure state is cleared only after a
        // successful reconnect.
        ResetUpstreamFailureState(upstream);
        return null;
    }

    private async Task<JsonNode?> ReconnectUpstreamAsync(
        BrokerRelayClientSession? session,
        string correlationId,
        JsonNode? payload,
        CancellationToken requestAborted)
    {
        (_, RelayUpstream upstream) = ResolveUpstream(session, correlationId);
        LiveBrokerReconnectUpstreamRequest reconnectRequest = DeserializePayload<LiveBrokerReconnectUpstreamRequest>(payload, "Reconnect upstream request");
        // A null or whitespace reason is logged as "(not provided)"; any other reason is trimmed.
        string reason = string.IsNullOrWhiteSpace(reconnectRequest.Reason) ? "(not provided)" : reconnectRequest.Reason.Trim();

        IRelayUpstreamTransportHealthSource? healthSource = upstream.BrokerClient as IRelayUpstreamTransportHealthSource;
        // The reconnect is verified afterwards with IsUpstreamTransportHealthy, so providers
        // without a health source are rejected before any lock is taken.
        if (healthSource is null)
        {
            throw new NotSupportedException($"Broker provider '{upstream.ConnectRequest.ProviderId}' does not support upstream transport health monitoring.");
        }

        using CancellationTokenSource reconnectCancellation = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        SemaphoreSlim upstreamLock = GetUpstreamLock(upstream.Key);
        // The timeout covers both the lock wait and the reconnect, because the inner reconnect
        // token is linked to this one.
        reconnectCancellation.CancelAfter(UpstreamReconnectTimeout);

        try
        {
            await upstreamLock.WaitAsync(reconnectCancellation.Token);
        }
        catch (OperationCanceledException) when (!requestAborted.IsCancellationRequested)
        {
            // Only a cancellation caused by the timeout becomes a TimeoutException; a client abort
            // passes through as OperationCanceledException.
            throw new TimeoutException($"Broker upstream session '{upstream.Key}' timed out waiting for its reconnect lock after {UpstreamReconnectTimeout.TotalSeconds:0.###} seconds.");
        }

        try
        {
            // A superseded upstream is not reconnected; the result reports the entry now in
            // _upstreams, or this one if the key is gone, with both flags false.
            if (IsUpstreamSuperseded(upstream))
            {
                RelayUpstream current = _upstreams.TryGetValue(upstream.Key, out RelayUpstream? replacement) ? replacement : upstream;
                return CreateUpstreamStateResult(false, false, current);
            }

            lock (upstream.UpstreamStateSync)
            {
                DateTime now = DateTime.UtcNow;
                // If the last forced reconnect is younger than ForcedReconnectCooldown, the
                // request returns with the second flag true and does nothing.
                if (upstream.LastForcedUpstreamReconnectUtc is { } lastForcedReconnectUtc && now - lastForcedReconnectUtc < ForcedReconnectCooldown)
                {
                    _logger.LogInformation(
                        "Skipping broker upstream reconnect because one completed recently: UpstreamSession={UpstreamSessionId}, Age={AgeSeconds:0.###} seconds, Reason={BrokerReason}",
                        upstream.Key,
                        (now - lastForcedReconnectUtc).TotalSeconds,
                        reason);
                    return CreateUpstreamStateResult(false, true, upstream);
                }

                // The timestamp is stored before the reconnect runs, so a failed attempt still
                // starts the cooldown.
                upstream.LastForcedUpstreamReconnectUtc = now;
            }

            _logger.LogWarning(
                "Broker upstream reconnect was requested after an upstream interruption: UpstreamSession={UpstreamSessionId}, Reason={BrokerReason}",
                upstream.Key,
                reason);

            using (CancellationTokenSource relayReadReconnectCancellation = CancellationTokenSource.CreateLinkedTokenSource(reconnectCancellation.Token))
            {
                // This token fires after RelayReadReconnectTimeout, on the outer timeout, or on
                // client abort, whichever comes first.
                relayReadReconnectCancellation.CancelAfter(RelayReadReconnectTimeout);
                try
                {
                    await upstream.BrokerClient.ReconnectAsync(relayReadReconnectCancellation.Token);
                }
                catch (Exception ex) when (!requestAborted.IsCancellationRequested)
                {
                    // The failure is recorded on the upstream before being rethrown as
                    // IOException; exceptions during a client abort propagate unchanged.
                    RecordUpstreamEvent(upstream, $"Broker relay upstream reconnect failed: {ex.Message}", null);
                    throw new IOException($"Broker upstream session '{upstream.Key}' could not be reconnected: {ex.Message}.");
                }
            }

            // A completed ReconnectAsync does not by itself prove the transport is up, so health
            // is checked again.
            if (!IsUpstreamTransportHealthy(upstream, healthSource, false))
            {
                throw new IOException($"Broker upstream session '{upstream.Key}' is not connected.");
            }

            RecordUpstreamEvent(upstream, "Reconnected after the relay responsiveness monitor observed an upstream read interruption.", null);
            return CreateUpstreamStateResult(true, false, upstream);
        }
        finally
        {
            // The release runs only after the lock was acquired, because the wait sits outside
            // this try.
            upstreamLock.Release();
        }
    }

    private async Task<JsonNode?> ResolveMarketDataRouteAsync(
        BrokerRelayClientSession? session,
        string correlationId,
        JsonNode? payload,
        CancellationToken requestAborted)
    {
        // Item2 is the upstream; the resolved request is not needed here.
        ILiveBrokerMarketDataRouteSource marketDataSource = RequireCapability<ILiveBrokerMarketDataRouteSource>(
            ResolveUpstream(session, correlationId).Item2,
            "market data routing");
        LiveBrokerResolveMarketDataRouteRequest resolveRequest = DeserializePayload<LiveBrokerResolveMarketDataRouteRequest>(payload, "Resolve market data route request");
        resolveRequest.Validate();

        LiveBrokerMarketDataRoute route = await marketDataSource.ResolveMarketDataRouteAsync(
            resolveRequest.ExecutionSymbol,
            requestAborted);

        // A null route from the provider is turned into InvalidDataException, and EnsureValid runs
        // before serialization.
        return LiveBrokerJson.SerializeToNode(new LiveBrokerResolveMarketDataRouteResponse
        {
            Route = (route ?? throw new InvalidDataException("Broker upstream session returned a null market-data route."))
                .EnsureValid()
        });
    }

    private async Task<JsonNode?> SearchSymbolsAsync(
        BrokerRelayClientSession? session,
        string correlationId,
        JsonNode? payload,
        CancellationToken requestAborted)
    {
        ISymbolSearchBrokerClient brokerClient = RequireCapability<ISymbolSearchBrokerClient>(
            ResolveUpstream(session, correlationId).Item2,
            "symbol search");
        LiveBrokerSymbolSearchRequest searchRequest = DeserializePayload<LiveBrokerSymbolSearchRequest>(payload, "Symbol search request");
        searchRequest.Validate();

        IReadOnlyList<LiveBrokerSymbolSearchResult> results = await brokerClient
            .SearchSymbolsAsync(searchRequest.Query, requestAborted)
            .ConfigureAwait(false);

        // A null result list is sent as an empty array.
        return LiveBrokerJson.SerializeToNode(new LiveBrokerSymbolSearchResponse
        {
            Results = results ?? []
        });
    }
}
