/*
 * Maps the HTTP routes for screener sessions onto a shared ScreenerManager, which every handler
 * receives by injection and which holds the session state. Reads are answered directly from the
 * manager. Writes are checked first: config replacement goes through ScreenerConfigValidator, and
 * view-state updates are checked against the session's current config before the manager applies
 * them. A missing session id produces a 404 carrying an ErrorResponse.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Screener;
using WELVORO.Core.Models;
using WELVORO.Screener.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// Screener session HTTP surface: session list, session config, alerts, removal and view state.
/// </summary>
public static partial class ScreenerSessionEndpoints
{
    /// <summary>
    /// Registers every screener session route on the application, and must run during startup
    /// before the app starts serving requests.
    /// </summary>
    public static void MapScreenerSessionEndpoints(this WebApplication app)
    {
        app.MapGet("/api/screener/sessions", static (ScreenerManager manager) => Results.Ok(manager.ListSessions()))
            .WithName("ListScreenerSessions")
            .WithTags("Screener")
            .WithSummary("List screener sessions")
            .Produces<List<ScreenerSessionSummary>>();

        // A null config from GetConfig means no session has this id, so the route returns 404.
        app.MapGet("/api/screener/sessions/{id}/config", (string id, ScreenerManager manager) =>
            manager.GetConfig(id) is { } config
                ? Results.Ok(config)
                : NotFound(id))
            .WithName("GetScreenerSession")
            .WithTags("Screener")
            .WithSummary("Get screener session config")
            .Produces<ScreenerConfig>()
            .Produces<ErrorResponse>(404);

        // Replacement goes through Handler so that the config is validated before the manager is
        // called.
        app.MapPut("/api/screener/sessions/{id}/config", Handler)
            .WithName("ReplaceScreenerSessionConfig")
            .WithTags("Screener")
            .WithSummary("Replace screener session config")
            .Accepts<ScreenerConfig>("application/json")
            .Produces<ScreenerConfig>()
            .Produces<ErrorResponse>(400)
            .Produces<ErrorResponse>(404);

        // The view state is built on each request from the live screener instance rather than from
        // a stored snapshot.
        app.MapGet("/api/screener/sessions/{id}/view-state", (string id, ScreenerManager manager) =>
            manager.TryGet(id, out var screener) ? Results.Ok(screener.BuildViewState()) : Results.NotFound(new ErrorResponse { Error = $"Screener session {id} not found" }))
            .WithName("GetScreenerSessionViewState")
            .WithTags("Screener")
            .WithSummary("Get screener session view state")
            .Produces<ScreenerViewState>()
            .Produces<ErrorResponse>(404);

        app.MapPut("/api/screener/sessions/{id}/view-state", (string id, ScreenerViewRequest request, ScreenerManager manager) =>
        {
            // StartIndex and Count must be given together or both left out; for example StartIndex
            // 5 with no Count is rejected.
            if (request.StartIndex.HasValue != request.Count.HasValue) return Results.BadRequest(new ErrorResponse { Error = "StartIndex is out of range" });
            // Lifted comparisons against a null value are false, so omitted values pass this
            // check; StartIndex 0 with Count 0 is rejected.
            if (request.StartIndex < 0 || request.Count <= 0)
                return Results.BadRequest(new ErrorResponse { Error = "StartIndex is out of range" });

            // SortKeys is required, although it may be an empty list, and any Metric key must name
            // its metric.
            if (request.SortKeys is null || request.SortKeys.Any(static k => k.Kind == ScreenerSortKeyKind.Metric && k.MetricId is null)) return Results.BadRequest(new ErrorResponse { Error = "Metric sort key requires metricId" });
            var config = manager.GetConfig(id);
            if (config is null) return NotFound(id);
            // Column ids are compared ordinally, and "symbol" is added so that the symbol column
            // can always be sorted even though it is not a configured column.
            var columnIds = config.Columns.Select(static c => c.Id).ToHashSet(StringComparer.Ordinal);
            columnIds.Add("symbol");
            if (request.SortKeys.Any(k => k.ColumnId is not null && !columnIds.Contains(k.ColumnId))) return Results.BadRequest(new ErrorResponse { Error = "SortKeys references unknown columnId" });

            // Presentation is optional, and its fields are only checked when it is present.
            if (request.Presentation is { } presentation)
            {
                // Every value participating in layout arithmetic must be finite and
                // within the clamp range, or the whole proposed view state is rejected.
                if (!double.IsFinite(presentation.SymbolColumnWidth) || presentation.SymbolColumnWidth < 48 || presentation.SymbolColumnWidth > 600
                    || !double.IsFinite(presentation.PreviewWidth) || presentation.PreviewWidth < 220 || presentation.PreviewWidth > 640)
                    return Results.BadRequest(new ErrorResponse { Error = "PreviewWidth is out of range" });
                // The hover timeframe must be one that ChartTimeframeResolver can parse; the
                // parsed value is discarded here.
                if (!ChartTimeframeResolver.TryParse(presentation.HoverChartTimeframe, out _)) return Results.BadRequest(new ErrorResponse { Error = "PreviewWidth is out of range" });

                // Collapsed groups may be null, but every listed id must match a group in the
                // current config, compared ordinally.
                var groupIds = config.Groups.Select(static g => g.GroupId).ToHashSet(StringComparer.Ordinal);
                if (presentation.CollapsedGroups is not null && presentation.CollapsedGroups.Any(groupId => !groupIds.Contains(groupId)))
                    return Results.BadRequest(new ErrorResponse { Error = "SelectedRowId must not be blank" });
                // A selected row, if given, must exist among the config's rows, so for example a
                // row id that is not in Rows is rejected.
                if (presentation.SelectedRowId is not null && !config.Rows.Any(row => row.RowId == presentation.SelectedRowId))
                    return Results.BadRequest(new ErrorResponse { Error = "SelectedRowId must not be blank" });
            }

            // A null result from UpdateView is also mapped to 404.
            var state = manager.UpdateView(id, request);
            return state is null ? NotFound(id) : Results.Ok(state);
        })
            .WithName("UpdateScreenerSessionViewState")
            .WithTags("Screener")
            .WithSummary("Update screener session view state")
            .Accepts<ScreenerViewRequest>("application/json")
            .Produces<ScreenerViewState>()
            .Produces<ErrorResponse>(400)
            .Produces<ErrorResponse>(404);

        // A GET on the bare session path returns the session's alert slots, each converted to its
        // WebSocket message form, not its config.
        app.MapGet("/api/screener/sessions/{id}", (string id, ScreenerManager manager) =>
            manager.TryGet(id, out var screener)
                ? Results.Ok(screener.GetAlertSlots().Select(static slot => slot.ToWsMessage()).ToList())
                : NotFound(id))
            .WithName("GetScreenerSessionAlerts")
            .WithTags("Screener")
            .WithSummary("Get screener session alerts")
            .Produces<List<ScreenerAlertWsMessage>>()
            .Produces<ErrorResponse>(404);

        // Remove returns false when there was no such session, which becomes a 404.
        app.MapDelete("/api/screener/sessions/{id}", (string id, ScreenerManager manager) =>
            manager.Remove(id) ? Results.Ok(new DeletedResponse()) : Results.NotFound(new ErrorResponse { Error = $"Screener session {id} not found" }))
            .WithName("RemoveScreenerSession")
            .WithTags("Screener")
            .WithSummary("Remove screener session")
            .Produces<DeletedResponse>()
            .Produces<ErrorResponse>(404);
    }

    /// <summary>
    /// Validation runs before the session lookup, so an invalid config is answered with 400 and
    /// ScreenerConfigInvalid even when the id does not exist.
    /// </summary>
    private static async Task<IResult> Handler(string id, ScreenerConfig config, ScreenerManager manager)
    {
        var error = WELVORO.Api.Services.Screener.ScreenerConfigValidator.Validate(config);
        if (error is not null) return Results.BadRequest(new ErrorResponse { Error = error, ErrorCode = ErrorCodes.ScreenerConfigInvalid });
        var applied = await manager.ReplaceConfigAsync(id, config);
        return applied is not null ? Results.Ok(applied) : NotFound(id);
    }

    /// <summary>
    /// Builds the shared 404 body that names the missing session id.
    /// </summary>
    private static IResult NotFound(string id) =>
        Results.NotFound(new ErrorResponse { Error = $"Screener session {id} not found" });
}
