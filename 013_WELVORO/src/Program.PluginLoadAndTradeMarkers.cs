/*
 * Registers two minimal-API routes. The first takes a plugin upload, either forwards it to a
 * remote worker or loads it locally, and on success tells every WebSocket client that the catalog
 * changed. The second returns a bounded page of trade markers for one backtest run within a UTC
 * time window. The plugin route buffers the whole body in memory so it can test for emptiness and
 * hand the bytes to either path. The markers route checks every query parameter and artifact
 * access before reading stored results.
 */
using System;
using System.IO;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

public partial class Program
{
    // ---------------------------------------------------------------------------
    // Plugin management endpoints
    // ---------------------------------------------------------------------------
    internal static void MapPluginLoadEndpoint(IEndpointRouteBuilder app)
    {
        app.MapPost("/api/plugins/load", async (HttpRequest request, LocalExecutionWorkerRouter localWorkerRouter,
            RemoteWorkerClientFactory remoteWorkerClientFactory, string sourcePath, WebSocketHandler ws,
            PluginAlgorithmLoader pluginLoader) =>
        {
            try
            {
                using var stream = new MemoryStream();
                await request.Body.CopyToAsync(stream);
                // CopyToAsync leaves the position at the end, so it is rewound for the local
                // loaders that read from the stream.
                stream.Position = 0;
                if (stream.Length == 0)
                    return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.eds() });
                // In proxy mode nothing loads locally, and every return in this branch comes from
                // the remote side or a client failure.
                if (localWorkerRouter.ShouldProxyPlugins)
                {
                    // A null client means no usable client exists for the configured worker name,
                    // which is reported as 503.
                    using var client = remoteWorkerClientFactory.CreateClient(localWorkerRouter.WorkerName, true);
                    if (client is null)
                    {
                        return Results.Problem(detail: Localization.Messages.edN() + localWorkerRouter.WorkerName + Localization.Messages.edn(),
                            statusCode: StatusCodes.Status503ServiceUnavailable);
                    }
                    var (status, contentType, text) = await client.ProxyPostAsync(
                        Localization.Messages.Elt() + Uri.EscapeDataString(sourcePath),
                        stream.ToArray(), request.ContentType ?? Localization.Messages.EMZ());
                    // Non-2xx remote replies are returned with their own status and body, and no
                    // catalog broadcast is sent.
                    if (status is < 200 or >= 300)
                    {
                        return Results.Content(text, contentType ?? WELVORO.Api.Endpoints.ContentTypes.ApplicationJson, System.Text.Encoding.UTF8, status);
                    }
                    // The remote body is not parsed, so the counts are unknown and both flags are
                    // set to true.
                    await ws.BroadcastToAllAsync(new CatalogUpdatedWsMessage
                    {
                        AlgorithmsUpdated = true,
                        IndicatorsUpdated = true,
                    });
                    // The remote returns the same PluginLoadResult JSON shape — pass it through unmolested.
                    return Results.Content(text, contentType ?? WELVORO.Api.Endpoints.ContentTypes.ApplicationJson, System.Text.Encoding.UTF8, status);
                }
                // A null content type yields false, so the upload is treated as a single plugin
                // rather than a package.
                var isPackage = request.ContentType?.StartsWith(
                    Localization.Messages.EMx(), StringComparison.OrdinalIgnoreCase) == true;
                var result = isPackage
                    ? pluginLoader.LoadPluginPackage(sourcePath, stream)
                    : pluginLoader.LoadPlugin(sourcePath, stream);
                if (result.Success)
                {
                    // Flags follow the counts: with AlgorithmCount 2 and IndicatorCount 0, only
                    // AlgorithmsUpdated is true.
                    await ws.BroadcastToAllAsync(new CatalogUpdatedWsMessage
                    {
                        AlgorithmsUpdated = result.AlgorithmCount > 0,
                        IndicatorsUpdated = result.IndicatorCount > 0,
                    });
                }
                return result.Success ? Results.Ok(result) : Results.BadRequest(result);
            }
            catch (Exception ex) when (ex is not ProfessionalTierRequiredException)
            {
                // ProfessionalTierRequiredException is excluded by the filter and escapes this
                // handler. Other exceptions are logged with sourcePath and returned as a problem
                // response carrying the message.
                Serilog.Log.Error(ex, Localization.Messages.edT(), sourcePath);
                return Results.Problem(detail: Localization.Messages.edt() + ex.Message);
            }
        });
    }

    // ---------------------------------------------------------------------------
    // Trade Markers Screener
    // ---------------------------------------------------------------------------
    internal static void MapBacktestTradeMarkersEndpoint(IEndpointRouteBuilder app)
    {
        app.MapGet("/api/backtests/{backtestId}/trade-markers", async (string backtestId, string? runId, DateTime? fromUtc,
            DateTime? toUtc, int? maxMarkers, JobHistoryCatalogService catalog,
            ResultSerializer resultSerializer) =>
        {
            if (string.IsNullOrWhiteSpace(runId))
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.edY() });
            // Both bounds are required and must have Utc kind. Equal bounds pass, but from later
            // than to is rejected.
            if (!fromUtc.HasValue || !toUtc.HasValue
                || fromUtc.Value.Kind != DateTimeKind.Utc || toUtc.Value.Kind != DateTimeKind.Utc
                || fromUtc.Value > toUtc.Value)
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.edy() });
            var limit = maxMarkers ?? 1000;
            // The limit defaults to 1000 and must lie in 1..2000, so 0 or 2500 gets a 400.
            if (limit < 1 || limit > 2000)
                return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.edZ() });
            // Access is checked before any result data is loaded.
            var access = await catalog.CheckBacktestArtifactAccessAsync(backtestId);
            if (!access.Allowed)
                return ToArtifactAccessResult(access.Error);
            try
            {
                // runId is trimmed. A null page means nothing was found for this backtest and
                // becomes 404.
                var page = await resultSerializer.LoadTradeMarkersAsync(backtestId, runId.Trim(), fromUtc.Value, toUtc.Value, limit);
                return page is null
                    ? Results.NotFound(new ErrorResponse { Error = Localization.Messages.dI() + backtestId + Localization.Messages.DuM() })
                    : Results.Ok(page);
            }
            catch (ArgumentException ex)
            {
                // Argument errors raised by the loader are returned as 400 with their message.
                return Results.BadRequest(new ErrorResponse { Error = ex.Message });
            }
        });
    }
}
