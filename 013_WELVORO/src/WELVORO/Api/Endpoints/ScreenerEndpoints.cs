/*
 * Registers the screener HTTP routes on a WebApplication in three groups: saved configurations
 * handled by ScreenerConfigStore, live sessions run and edited by ScreenerManager, and read-only
 * catalogs for feeds, symbols, indicators, columns and row bars. Each handler reads its input from
 * the route, query or JSON body, makes one service call and wraps the result in a response type.
 * Config routes that take a body parse it with ScreenerRequestBodyDiagnostics, which returns
 * either a config or a ready-made error result. Stored configs and running sessions are separate:
 * deleting one through these routes does not touch the other.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.RestApiCatalogue;
using WELVORO.Api.Services.Screener;
using WELVORO.Core;
using WELVORO.Core.Configuration;
using WELVORO.Execution;
using WELVORO.Screener.Models;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// Holds only the route registration extension, with no state of its own; all services are resolved
/// per request from dependency injection.
/// </summary>
public static class ScreenerEndpoints
{
    /// <summary>
    /// Call once at startup, after ScreenerManager, ScreenerConfigStore and the catalog services
    /// are registered, because handlers resolve them by parameter type.
    /// </summary>
    public static void MapScreenerEndpoints(this WebApplication app)
    {
        // A null app throws here, before any route is mapped, so registration is never half-done.
        ArgumentNullException.ThrowIfNull(app);

        // Session routes live in a separate extension and are registered before the routes below.
        app.MapScreenerSessionEndpoints();

        // Config CRUD
        app.MapPost("/api/config/screeners", async (HttpContext http, ScreenerManager screener) =>
        {
            // The helper returns a pair: a non-null diag is already an IResult describing the
            // parse problem, and it is passed back unchanged so the caller sees that detail.
            var (config, diag) = await ScreenerRequestBodyDiagnostics.ReadConfigAsync(http).ConfigureAwait(false);
            if (diag != null)
            {
                return diag;
            }

            // A body that parses cleanly but yields no object, such as a literal JSON null, gets
            // no diag, so it is rejected here with the generic message.
            if (config == null)
            {
                return Results.BadRequest(new ErrorResponse { Error = WelvoroPreferenceMessages.ApiRequestBodyInvalid });
            }

            // This starts a live session from the posted config and returns the id the manager
            // assigns; the config is not written to ScreenerConfigStore by this route.
            var id = screener.CreateSession(config);
            return Results.Ok(new ScreenerCreatedResponse { ScreenerId = id });
        })
        .WithRestContract(false, true)
        .WithName("CreateScreenerSession")
        .WithTags(ScreenerTags.Group)
        .Accepts<ScreenerConfig>("application/json")
        .Produces<ScreenerCreatedResponse>(200)
        .Produces<ErrorResponse>(400);

        // Saves under the id in the path, not the ScreenerId inside the body, and makes no check
        // that a config with that id already exists.
        app.MapPut("/api/config/screeners/{id}", async (string id, HttpContext http, ScreenerConfigStore store) =>
        {
            var (cfg, diag) = await ScreenerRequestBodyDiagnostics.ReadConfigAsync(http).ConfigureAwait(false);
            if (diag != null)
            {
                return diag;
            }

            if (cfg == null)
            {
                return Results.BadRequest(new ErrorResponse { Error = WelvoroPreferenceMessages.ApiRequestBodyInvalid });
            }

            store.Save(id, cfg);
            return Results.Ok(new MessageResponse { Message = WelvoroPreferenceMessages.ApiScreenerSaved(id) });
        })
        .WithRestContract(false, true)
        .WithName("SaveScreenerConfig")
        .WithTags(ScreenerTags.Group)
        .Accepts<ScreenerConfig>("application/json")
        .Produces<MessageResponse>(200)
        .Produces<ErrorResponse>(400);

        // Returns whatever summaries the store lists; with no saved configs this is an empty list.
        app.MapGet("/api/config/screeners", (ScreenerConfigStore store) =>
            Results.Ok(store.List()))
        .WithName("ListScreenerConfigs")
        .WithTags(ScreenerTags.Group)
        .Produces<List<ScreenerConfigSummary>>(200);

        app.MapGet("/api/config/screeners/{id}", (string id, ScreenerConfigStore store) =>
        {
            // A null from Load means no config is stored under that id, which becomes a 404
            // carrying the id in the message.
            var config = store.Load(id);
            return config is null
                ? Results.NotFound(new ErrorResponse { Error = WelvoroPreferenceMessages.ApiScreenerNotFound(id) })
                : Results.Ok(config);
        })
        .WithName("GetScreenerConfig")
        .WithTags(ScreenerTags.Group)
        .Produces<ScreenerConfig>(200)
        .Produces<ErrorResponse>(404);

        app.MapDelete("/api/config/screeners/{id}", (string id, ScreenerConfigStore store) =>
        {
            store.Delete(id);
            return Results.Ok(new DeletedResponse { Deleted = true });
        })
        .WithName("DeleteScreenerConfig")
        .WithTags(ScreenerTags.Group)
        .Produces<DeletedResponse>(200)
        .Produces<ErrorResponse>(404);

        // The body is bound by the framework to WorkspaceScreenerImportRequest rather than through
        // the diagnostics helper, so parse failures follow the framework's default handling.
        app.MapPost("/api/config/screeners/import", (WorkspaceScreenerImportRequest request, ScreenerConfigStore store) =>
        {
            // On failure the store's own message is used; if it gives none, the generic
            // invalid-screener text is sent instead.
            if (!store.TryImportWorkspaceScreener(request.WorkspaceId, request.ScreenerConfig, out var id, out var err))
            {
                return Results.BadRequest(new ErrorResponse
                {
                    Error = err ?? WelvoroPreferenceMessages.WorkspaceScreenerInvalid
                });
            }

            return Results.Ok(new MessageResponse { Message = WelvoroPreferenceMessages.WorkspaceScreenerSaved(id) });
        })
        .WithName("ImportWorkspaceScreener")
        .WithTags(ScreenerTags.Group)
        .Produces<MessageResponse>(200)
        .Produces<ErrorResponse>(400);

        // Unlike the create route, a parse diagnostic here is not returned as-is: both the diag
        // and null cases collapse into the same generic 400.
        app.MapPost("/api/config/screeners/persist", async (HttpContext http, ScreenerConfigStore store) =>
        {
            var (config, diag) = await ScreenerRequestBodyDiagnostics.ReadConfigAsync(http).ConfigureAwait(false);
            if (diag != null)
            {
                return Results.BadRequest(new ErrorResponse { Error = WelvoroPreferenceMessages.ApiRequestBodyInvalid });
            }

            if (config == null)
            {
                return Results.BadRequest(new ErrorResponse { Error = WelvoroPreferenceMessages.ApiRequestBodyInvalid });
            }

            // A blank or whitespace ScreenerId gets a fresh id: "preset-" plus the 32 hex digits
            // of a Guid in "N" format, which has no hyphens. A non-blank ScreenerId is used
            // verbatim, so persisting the same config twice saves under the same id.
            var id = string.IsNullOrWhiteSpace(config.ScreenerId)
                ? "preset-" + Guid.NewGuid().ToString("N")
                : config.ScreenerId;
            store.Save(id, config);
            return Results.Ok(new ScreenerCreatedResponse { ScreenerId = id });
        })
        .WithRestContract(false, true)
        .WithName("PersistPresetScreener")
        .WithTags(ScreenerTags.Group)
        .Accepts<ScreenerConfig>("application/json")
        .Produces<ScreenerConfigSummary>(200)
        .Produces<ErrorResponse>(400);

        // Runtime control
        app.MapPost("/api/screeners/{id}/start", (string id, ScreenerManager screener) =>
        {
            // Replies 202 with no body; callers read progress through the status or snapshot
            // routes.
            screener.Start(id);
            return Results.Accepted();
        })
        .WithRestContract(true, true)
        .WithName("StartScreener")
        .WithTags(ScreenerTags.Group)
        .Produces<MessageResponse>(202)
        .Produces<ErrorResponse>(404);

        // Passes the manager's GetSnapshot result straight into a 200 response with no conversion
        // here.
        app.MapGet("/api/screeners/{id}/status", (string id, ScreenerManager screener) =>
            Results.Ok(screener.GetSnapshot(id)))
        .WithName("GetScreenerStatus")
        .WithTags(ScreenerTags.Group)
        .Produces<string>(200, ContentTypes.ApplicationJson)
        .Produces<ErrorResponse>(404);

        // Returns GetWsSnapshot's result, declared as ScreenerSnapshotWsMessage, the same shape as
        // the snapshot message type, so a client can read state without a socket.
        app.MapGet("/api/screeners/{id}/snapshot", (string id, ScreenerManager screener) =>
            Results.Ok(screener.GetWsSnapshot(id)))
        .WithName("GetScreenerSnapshot")
        .WithTags(ScreenerTags.Group)
        .Produces<ScreenerSnapshotWsMessage>(200)
        .Produces<ErrorResponse>(404);

        // Removes the live session only; a config saved under the same id stays in the store.
        app.MapDelete("/api/screeners/{id}", (string id, ScreenerManager screener) =>
        {
            screener.Delete(id);
            return Results.Ok(new DeletedResponse { Deleted = true });
        })
        .WithName("DeleteScreenerSession")
        .WithTags(ScreenerTags.Group)
        .Produces<DeletedResponse>(200)
        .Produces<ErrorResponse>(404);

        // Runtime modifications
        app.MapPost("/api/screeners/{id}/columns",
            async (string id, ScreenerColumnSpec col, ScreenerManager screener) =>
        {
            string colId;
            try
            {
                // The manager returns the id of the new column, which the response echoes back.
                colId = await screener.AddColumnAsync(id, col)
                    .ConfigureAwait(false);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
            {
                // Only an InvalidOperationException whose message contains "already exists",
                // ignoring case, becomes a 400 duplicate error; any other exception propagates.
                return Results.BadRequest(new ErrorResponse { Error = ex.Message });
            }

            return Results.Ok(new ScreenerColumnAddedResponse { ColumnId = colId });
        })
        .WithName("AddScreenerColumn")
        .WithTags(ScreenerTags.Group)
        .Accepts<ScreenerColumnSpec>("application/json")
        .Produces<ScreenerColumnAddedResponse>(200)
        .Produces<ErrorResponse>(400)
        .Produces<ErrorResponse>(404);

        app.MapDelete("/api/screeners/{id}/columns/{columnId}",
            (string id, string columnId, ScreenerManager screener) =>
        {
            screener.RemoveColumn(id, columnId);
            return Results.Ok(new ScreenerColumnRemovedResponse { Removed = true });
        })
        .WithName("RemoveScreenerColumn")
        .WithTags(ScreenerTags.Group)
        .Produces<ScreenerColumnRemovedResponse>(200)
        .Produces<ErrorResponse>(404);

        app.MapPost("/api/screeners/{id}/groups", (string id, ScreenerGroupSpec group, ScreenerManager screener) =>
        {
            // The group is passed straight to AddGroup, so any check happens there.
            var groupId = screener.AddGroup(id, group);
            return Results.Ok(new ScreenerGroupAddedResponse { GroupId = groupId });
        })
        .WithName("AddScreenerGroup")
        .WithTags(ScreenerTags.Group)
        .Accepts<ScreenerGroupSpec>("application/json")
        .Produces<ScreenerGroupAddedResponse>(200)
        .Produces<ErrorResponse>(400)
        .Produces<ErrorResponse>(404);

        app.MapPost(
            "/api/screeners/{id}/text-rows",
            (string id, ScreenerTextRowSpec body, ScreenerManager screener) =>
            {
                try
                {
                    // The with expression copies the record, replacing a null Text with an empty
                    // string so AddTextRow never receives null text. Any
                    // InvalidOperationException, unlike the column route, is mapped to 404.
                    var rowId = screener.AddTextRow(id, body with { Text = body.Text ?? "" });
                    return Results.Ok(new ScreenerTextRowAddedResponse { RowId = rowId });
                }
                catch (InvalidOperationException ex)
                {
                    return Results.NotFound(new ErrorResponse { Error = ex.Message });
                }
            })
        .WithName("AddScreenerTextRow")
        .WithTags(ScreenerTags.Group)
        .Accepts<ScreenerTextRowSpec>("application/json")
        .Produces<ScreenerTextRowAddedResponse>(200)
        .Produces<ErrorResponse>(400)
        .Produces<ErrorResponse>(404);

        app.MapPut("/api/screeners/{id}/layout", (string id, ScreenerRowLayoutRequest req, ScreenerManager screener) =>
        {
            // Entries with a null, empty or whitespace ItemId are dropped, ids and kinds are
            // trimmed, and a null kind becomes "". For example, [{ItemId:" r1 ", ItemKind:null},
            // {ItemId:" "}] becomes [("r1", "")], and the order of the kept entries is preserved.
            var entries = req.Entries
                .Where(e => !string.IsNullOrWhiteSpace(e.ItemId))
                .Select(static e => (e.ItemId.Trim(), (e.ItemKind ?? string.Empty).Trim()))
                .ToList();
            screener.ApplyRowLayout(id, entries);
            return Results.Ok(new ScreenerRowLayoutResponse { LayoutApplied = true });
        })
        .WithName("ApplyScreenerRowLayout")
        .WithTags(ScreenerTags.Group)
        .WithSummary(ScreenerTags.RowLayout)
        .Accepts<ScreenerRowLayoutRequest>("application/json")
        .Produces<ScreenerRowLayoutResponse>(200)
        .Produces<ErrorResponse>(400)
        .Produces<ErrorResponse>(404);

        app.MapPost("/api/screeners/{id}/rows/remove", (string id, ScreenerRowsRemoveRequest req, ScreenerManager screener) =>
        {
            // The removed value from the manager is returned unchanged in the response.
            var removed = screener.RemoveRows(id, req.RowIds);
            return Results.Ok(new ScreenerRowsRemovedResponse { Removed = removed });
        })
        .WithName("RemoveScreenerRows")
        .WithTags(ScreenerTags.Group)
        .WithSummary(ScreenerTags.RemoveRows)
        .Accepts<ScreenerRowsRemoveRequest>("application/json")
        .Produces<ScreenerRowsRemovedResponse>(200)
        .Produces<ErrorResponse>(400)
        .Produces<ErrorResponse>(404);

        // Catalog endpoints
        app.MapGet("/api/screener/feeds", (TradingVenueCatalogService feedCatalog, IOptions<WelvoroConfiguration> config, IServiceProvider services) =>
        {
            // All three lookups read the same options snapshot, config.Value, so the venue list
            // and both default-id lists come from one configuration.
            var feeds   = feedCatalog.GetVenues(config.Value, services);
            var marks   = feedCatalog.GetDefaultMarkVenueIds(config.Value);
            var depths  = feedCatalog.GetDefaultDepthVenueIds(config.Value);
            return Results.Ok(new ScreenerFeedCatalogResponse
            {
                Feeds               = feeds,
                DefaultMarkVenueIds  = marks,
                DefaultDepthVenueIds = depths,
            });
        })
        .WithName("GetScreenerFeedCatalog")
        .WithTags(ScreenerTags.Group)
        .Produces<ScreenerFeedCatalogResponse>(200);

        app.MapGet(
            "/api/screener/symbols",
            async (
                string market,
                string? query,
                int? limit,
                string? assetClass,
                string? connectionType,
                string? twsHost,
                int? twsPort,
                int? twsClientId,
                int? twsConnectTimeoutSeconds,
                string? accountCode,
                bool? isDemo,
                IOptions<WelvoroConfiguration> configOptions,
                LiveTradingService liveTrading,
                IServiceProvider services,
                CancellationToken cancellationToken) =>
            {
                // Every query value, including the optional TWS connection settings, is forwarded
                // unchanged; defaults for missing values are left to SearchInstrumentsAsync.
                var result = await liveTrading.SearchInstrumentsAsync(
                    market, query, limit, assetClass, connectionType,
                    twsHost, twsPort, twsClientId, twsConnectTimeoutSeconds,
                    accountCode, isDemo,
                    configOptions.Value, services, cancellationToken).ConfigureAwait(false);
                // A search error is reported in the Error field of a 200 response, not through the
                // status code, so clients must check Error even on success.
                return Results.Ok(new ScreenerSymbolCatalogResponse { Instruments = result.Instruments, Error = result.Error });
            })
        .WithName("GetScreenerSymbolCatalog")
        .WithTags(ScreenerTags.Group)
        .Produces<ScreenerSymbolCatalogResponse>(200);

        // Returns the whole indicator catalog on each call; no filtering is applied here.
        app.MapGet("/api/screener/chart-indicators", (ChartIndicatorCatalogService catalog) =>
            Results.Ok(catalog.GetAll()))
        .WithName("GetChartIndicatorCatalog")
        .WithTags(ScreenerTags.Group)
        .Produces<List<LiveChartIndicatorCatalogEntry>>(200);

        // The column catalog is rebuilt from the plugin loader on every request, so it reflects
        // whatever algorithms the loader currently holds.
        app.MapGet("/api/screener/column-catalog", (PluginAlgorithmLoader loader) =>
            Results.Ok(ScreenerColumnCatalog.Build(loader)))
        .WithName("GetScreenerColumnCatalog")
        .WithTags(ScreenerTags.Group)
        .Produces<ScreenerColumnCatalogResponse>(200);

        app.MapGet("/api/screeners/{id}/rows/{rowId}/bars",
            async (string id, string rowId, int? limit, ScreenerManager screener, CancellationToken cancellationToken) =>
        {
            // With no limit in the query, 200 bars are requested; a given limit is passed on
            // unchanged, with no clamping in this handler.
            var result = await screener.GetRowChartBarsAsync(id, rowId, limit ?? 200, cancellationToken)
                .ConfigureAwait(false);
            // As with symbol search, a failure to load bars comes back as Error inside a 200
            // response alongside whatever Bars holds.
            return Results.Ok(new ScreenerRowBarsResponse
            {
                Bars = result.Bars,
                Error = result.Error,
            });
        })
        .WithName("GetScreenerRowBars")
        .WithTags(ScreenerTags.Group)
        .Produces<ScreenerRowBarsResponse>(200)
        .Produces<ErrorResponse>(404);
    }
}
