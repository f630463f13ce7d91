/*
 * Maps the manual-forward HTTP routes onto two injected services and turns their results into
 * status codes. Session routes go to ManualForwardTestService, and configuration routes go to
 * ManualForwardConfigurationStore. Three handlers use both services: listing configurations
 * attaches run history, and the two start routes resolve a stored configuration before starting a
 * session. A null or false result from a service becomes 404, exceptions accepted by
 * IsRequestError become 400 with the exception message, and selected InvalidOperationException
 * cases become 409. Handlers keep no state between requests, and both start routes answer 202 with
 * a location pointing at the session's status route.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace WELVORO.Api.Endpoints;

public static partial class ManualForwardEndpoints
{
    /// <summary>
    /// Extension method called once while the app is built; it throws before mapping anything if
    /// app is null, so a partial route table is never registered.
    /// </summary>
    public static void MapManualForwardEndpoints(this WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Session ids are passed to the service as raw strings; the handlers never parse or
        // validate them, so an unknown id surfaces only as a null or false result and a 404.
        app.MapPost("/advice/manual-forward/sessions", StartSessionAsync);
        app.MapGet("/advice/manual-forward/sessions", ListSessions);
        app.MapGet("/advice/manual-forward/sessions/{sessionId}", GetStatus);
        app.MapPost("/advice/manual-forward/sessions/{sessionId}/playback", ApplyPlaybackCommand);
        app.MapGet("/advice/manual-forward/sessions/{sessionId}/snapshot", GetSnapshotAsync);
        app.MapPost("/advice/manual-forward/sessions/{sessionId}/order-action", ApplyOrderActionAsync);
        app.MapGet("/advice/manual-forward/sessions/{sessionId}/results", GetResultsAsync);
        app.MapPost("/advice/manual-forward/sessions/{sessionId}/stop", StopSessionAsync);
        app.MapDelete("/advice/manual-forward/sessions/{sessionId}", CancelAndRemoveSessionAsync);

        // Named-configuration persistence.
        app.MapGet("/advice/manual-forward/configurations", ListConfigurationsAsync);
        // GET, PUT and DELETE share this path and differ only by verb; the route value is bound to
        // each handler's parameter named name.
        app.MapGet("/advice/manual-forward/configurations/{name}", LoadConfigurationAsync);
        app.MapPut("/advice/manual-forward/configurations/{name}", UpdateConfigurationAsync);
        app.MapPost("/advice/manual-forward/configurations/{name}/rename", RenameConfigurationAsync);
        app.MapDelete("/advice/manual-forward/configurations/{name}", DeleteConfigurationAsync);
        // This route token is configurationName rather than name because minimal API binds route
        // values by parameter name, and DuplicateConfigurationAsync declares configurationName.
        app.MapPost("/advice/manual-forward/configurations/{configurationName}/duplicate", DuplicateConfigurationAsync);
        app.MapGet("/advice/manual-forward/configurations/{name}/export", ExportConfigurationAsync);
        app.MapPost("/advice/manual-forward/configurations/import", ImportConfigurationAsync);
        app.MapPost("/advice/manual-forward/configurations/{name}/start", StartConfigurationSessionAsync);
    }

    private static async Task<IResult> ListConfigurationsAsync(
        ManualForwardConfigurationStore store,
        ManualForwardTestService testService,
        CancellationToken cancellationToken)
    {
        // Attach the run history per configuration so the list can show whether it was executed and its latest run.
        IReadOnlyList<ManualForwardConfigurationSummary> summaries = await store.ListAsync(cancellationToken);
        IReadOnlyList<ManualForwardHistorySummary> history = await testService.ListHistoryAsync(cancellationToken);
        // History entries without a configuration name are dropped, and names are grouped
        // case-insensitively, so a history entry for "alpha" matches a stored configuration named
        // "Alpha".
        var latestByConfigurationName = history
            .Where(entry => !string.IsNullOrWhiteSpace(entry.ConfigurationName))
            .ToLookup(entry => entry.ConfigurationName!, StringComparer.OrdinalIgnoreCase);
        // Entries are keyed by id as well as by name, so a run can still be found after the
        // configuration it came from is renamed; indexing a lookup with a missing key yields an
        // empty sequence rather than throwing.
        ILookup<Guid?, ManualForwardHistorySummary> latestByConfigurationId = history
            .Where(entry => entry.ConfigurationId is not null)
            .ToLookup(entry => entry.ConfigurationId);
        // Each summary is copied with two fields set. ExecutedInHistory is true when either the
        // name or the id has a history entry, and LatestRun prefers the first id match and falls
        // back to the first name match. Example: a configuration renamed from "A" to "B" that
        // keeps id X still finds a history entry recorded as "A" with id X. In both cases "first"
        // means the order in which ListHistoryAsync returned the entries.
        return Results.Ok(summaries.Select(summary => summary with
        {
            ExecutedInHistory = latestByConfigurationName.Contains(summary.Name)
                || (summary.ConfigurationId is not null && latestByConfigurationId.Contains(summary.ConfigurationId)),
            LatestRun = (summary.ConfigurationId is not null
                    ? latestByConfigurationId[summary.ConfigurationId.Value].FirstOrDefault()
                    : null)
                ?? latestByConfigurationName[summary.Name].FirstOrDefault(),
        }).ToList());
    }

    private static async Task<IResult> LoadConfigurationAsync(
        string name,
        ManualForwardConfigurationStore store,
        CancellationToken cancellationToken)
    {
        try
        {
            ManualForwardConfigurationDocument? configuration = await store.LoadAsync(name, cancellationToken);
            // A null result from the store means no configuration has that name and is answered
            // with 404; only exceptions accepted by IsRequestError become 400.
            return configuration is null
                ? Results.NotFound(new ErrorResponse { Error = "No manual-forward configuration named '" + name + "'." })
                : Results.Ok(configuration);
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    /// <summary>
    /// Saves a configuration under the given name. When an overwrite or a target configuration id is requested,
    /// a clash reported by the store is answered with 409.
    /// </summary>
    private static async Task<IResult> UpdateConfigurationAsync(
        string name,
        bool? overwrite,
        Guid? configurationId,
        [FromBody] ManualForwardConfigurationDocument document,
        ManualForwardConfigurationStore store,
        CancellationToken cancellationToken)
    {
        try
        {
            // A missing overwrite flag is treated as false; the store decides what counts as a
            // clash when saving.
            return Results.Ok(await store.SaveAsync(name, document, cancellationToken, overwrite.GetValueOrDefault(), configurationId));
        }
        catch (InvalidOperationException ex) when (overwrite.GetValueOrDefault() || configurationId.HasValue)
        {
            return Results.Conflict(new ErrorResponse { Error = ex.Message });
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> RenameConfigurationAsync(
        string name,
        [FromBody] ManualForwardConfigurationRenameRequest request,
        ManualForwardConfigurationStore store,
        CancellationToken cancellationToken)
    {
        try
        {
            // NewName is passed to the store as received, and a null result means the source name
            // was not found.
            ManualForwardConfigurationDocument? renamed = await store.RenameAsync(name, request.NewName, cancellationToken);
            return renamed is null ? Results.NotFound(new ErrorResponse { Error = "No manual-forward configuration named '" + name + "'." }) : Results.Ok(renamed);
        }
        catch (InvalidOperationException ex)
        {
            return Results.Conflict(new ErrorResponse { Error = ex.Message });
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> DeleteConfigurationAsync(
        string name,
        ManualForwardConfigurationStore store,
        CancellationToken cancellationToken)
    {
        try
        {
            // The store's boolean decides between 200 with Deleted set and 404.
            return await store.DeleteAsync(name, cancellationToken)
                ? Results.Ok(new DeletedResponse { Deleted = true })
                : Results.NotFound(new ErrorResponse { Error = "No manual-forward configuration named '" + name + "'." });
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> DuplicateConfigurationAsync(
        string configurationName,
        ManualForwardConfigurationStore store,
        CancellationToken cancellationToken)
    {
        try
        {
            ManualForwardConfigurationDocument? duplicate = await store.DuplicateAsync(configurationName, cancellationToken);
            // This 404 has no error body, unlike the other not-found answers in this class.
            return duplicate is null ? Results.NotFound() : Results.Ok(duplicate);
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> ExportConfigurationAsync(
        string name,
        ManualForwardConfigurationStore store,
        CancellationToken cancellationToken)
    {
        try
        {
            ManualForwardConfigurationDocument? configuration = await store.LoadAsync(name, cancellationToken);
            if (configuration is null)
            {
                return Results.NotFound(new ErrorResponse { Error = "No manual-forward configuration named '" + name + "'." });
            }

            // The document is serialized with this class's own options, not with the endpoint's
            // default JSON settings, so the exported text depends only on
            // WelvoroJsonOptions.Create.
            string json = WelvoroJsonSerializer.Serialize(configuration, WelvoroJsonOptions.Create(true, true, true, false));
            // Results.File with a download name sends the bytes as an attachment. The file name
            // comes from the stored document's Name, not from the route value, so a lookup that
            // ignores case still downloads under the stored spelling.
            return Results.File(System.Text.Encoding.UTF8.GetBytes(json), "application/json", configuration.Name + ".json");
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> ImportConfigurationAsync(
        [FromBody] ManualForwardConfigurationDocument document,
        ManualForwardConfigurationStore store,
        CancellationToken cancellationToken)
    {
        try
        {
            // The body is whatever the store returns for the import; this handler adds no checks
            // of its own.
            return Results.Ok(await store.ImportAsync(document, cancellationToken));
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> StartConfigurationSessionAsync(
        string name,
        ManualForwardConfigurationStore store,
        ManualForwardTestService testService,
        CancellationToken cancellationToken)
    {
        try
        {
            ManualForwardConfigurationDocument? configuration = await store.LoadAsync(name, cancellationToken);
            if (configuration is null)
            {
                return Results.NotFound(new ErrorResponse { Error = "No manual-forward configuration named '" + name + "'." });
            }

            // The loaded document is normalized and validated again before use. The name, id and
            // session request passed on all come from this normalized copy.
            configuration = ManualForwardConfigurationStore.NormalizeAndValidate(configuration, null, null);
            ManualForwardSessionStartResponse response = await testService.StartSessionAsync(
                configuration.Workspace.Session,
                configuration.Name,
                cancellationToken,
                configuration.ConfigurationId);

            // 202 tells the client the session was started but not finished; the location is built
            // from the returned SessionId, which is the same id the per-session routes accept.
            return Results.Accepted("/advice/manual-forward/sessions/" + response.SessionId, response);
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> StartSessionAsync(
        [FromBody] ManualForwardSessionStartRequest request,
        string? name,
        [FromQuery] Guid? configurationId,
        ManualForwardConfigurationStore configurationStore,
        ManualForwardTestService testService,
        CancellationToken cancellationToken)
    {
        try
        {
            // Bind the session to a stored configuration: by name when one is given, and by the stable id when
            // the id doesn't belong to the record found by name.
            ManualForwardConfigurationDocument? existing = !string.IsNullOrWhiteSpace(name)
                ? await configurationStore.LoadAsync(name, cancellationToken)
                : null;

            // Example: the name "Alpha" loads a record with id X, but the query carries id Y. All
            // summaries are then searched for Y; if "Beta" holds Y, the session is bound to "Beta"
            // and Y. If no record holds Y, both name and id become null and the session starts
            // unbound, even though "Alpha" exists.
            if (configurationId.HasValue && (existing is null || existing.ConfigurationId != configurationId))
            {
                IReadOnlyList<ManualForwardConfigurationSummary> summaries = await configurationStore.ListAsync(cancellationToken);
                ManualForwardConfigurationSummary? match = summaries.FirstOrDefault(summary => summary.ConfigurationId == configurationId);
                name = match?.Name;
                configurationId = match?.ConfigurationId;
            }
            else if (existing is not null)
            {
                configurationId = existing.ConfigurationId;
                name = existing.Name;
            }

            ManualForwardSessionStartResponse response = await testService.StartSessionAsync(
                request,
                name,
                cancellationToken,
                configurationId);

            return Results.Accepted("/advice/manual-forward/sessions/" + response.SessionId, response);
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static IResult ListSessions(ManualForwardTestService testService)
    {
        // Synchronous and without a try block, so any exception from ListSessions is not turned
        // into a 400 here.
        return TypedResults.Ok(testService.ListSessions());
    }

    private static IResult GetStatus(
        string sessionId,
        ManualForwardTestService testService)
    {
        // A null status means the session id is unknown to the service.
        ManualForwardSessionStatusResponse? response = testService.GetStatus(sessionId);
        return response is null
            ? Results.NotFound(new ErrorResponse { Error = "No manual-forward session with id '" + sessionId + "'." })
            : Results.Ok(response);
    }

    private static async Task<IResult> ApplyPlaybackCommand(
        string sessionId,
        [FromBody] ManualForwardPlaybackCommand command,
        ManualForwardTestService testService,
        CancellationToken cancellationToken)
    {
        try
        {
            ManualForwardSessionStatusResponse? response = await testService.ApplyPlaybackCommandAsync(sessionId, command, cancellationToken);
            return response is null
                ? Results.NotFound(new ErrorResponse { Error = "No manual-forward session with id '" + sessionId + "'." })
                : Results.Ok(response);
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            // ErrorCode is filled only when the exception is a ManualForwardRequestException; for
            // any other request error it is null.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = (ex as ManualForwardRequestException)?.ErrorCode });
        }
    }

    private static async Task<IResult> GetSnapshotAsync(
        string sessionId,
        ManualForwardTestService testService,
        CancellationToken cancellationToken)
    {
        try
        {
            // The snapshot request has no session id checks here; a null result is treated as an
            // unknown session.
            ManualForwardSnapshotResponse? response = await testService.GetSnapshotAsync(sessionId, cancellationToken);
            return response is null
                ? Results.NotFound(new ErrorResponse { Error = "No manual-forward session with id '" + sessionId + "'." })
                : Results.Ok(response);
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> ApplyOrderActionAsync(
        string sessionId,
        [FromBody] ManualForwardOrderActionRequest request,
        ManualForwardTestService testService,
        CancellationToken cancellationToken)
    {
        try
        {
            ManualForwardOrderActionResponse? response = await testService.ApplyOrderActionAsync(sessionId, request, cancellationToken);
            return response is null
                ? Results.NotFound(new ErrorResponse { Error = "No manual-forward session with id '" + sessionId + "'." })
                : Results.Ok(response);
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            // Uses the same error mapping as the playback route, including ErrorCode.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = (ex as ManualForwardRequestException)?.ErrorCode });
        }
    }

    private static async Task<IResult> GetResultsAsync(
        string sessionId,
        ManualForwardTestService testService,
        CancellationToken cancellationToken)
    {
        try
        {
            // A null result is answered as an unknown session and gets the same 404 message as the
            // other session routes.
            ManualForwardResultsResponse? response = await testService.GetResultsAsync(sessionId, cancellationToken);
            return response is null
                ? Results.NotFound(new ErrorResponse { Error = "No manual-forward session with id '" + sessionId + "'." })
                : Results.Ok(response);
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> StopSessionAsync(
        string sessionId,
        ManualForwardTestService testService,
        CancellationToken cancellationToken)
    {
        try
        {
            // The status is read in a second call after the stop has completed, so the body shows
            // the session as GetStatus reports it after stopping.
            return await testService.StopSessionAsync(sessionId, cancellationToken)
                ? Results.Ok(testService.GetStatus(sessionId))
                : Results.NotFound(new ErrorResponse { Error = "No manual-forward session with id '" + sessionId + "'." });
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    /// <summary>
    /// Cancels a test and removes it from the live session list.
    /// </summary>
    private static async Task<IResult> CancelAndRemoveSessionAsync(
        string sessionId,
        ManualForwardTestService testService,
        CancellationToken cancellationToken)
    {
        try
        {
            // True from the service becomes 200 with Deleted set, the same shape the configuration
            // delete returns; false means no session had that id.
            return await testService.CancelAndRemoveSessionAsync(sessionId, cancellationToken)
                ? Results.Ok(new DeletedResponse { Deleted = true })
                : Results.NotFound(new ErrorResponse { Error = "No manual-forward session with id '" + sessionId + "'." });
        }
        catch (Exception ex) when (IsRequestError(ex))
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }
}
