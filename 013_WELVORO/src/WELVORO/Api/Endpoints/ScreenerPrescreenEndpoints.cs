/*
 * Exposes prescreen screening over HTTP. It covers create, read, update and delete of stored
 * prescreen definitions, a capabilities query, starting runs either from a definition sent in the
 * body or from a stored one by id, and listing, fetching and cancelling runs. Every handler gets
 * ScreenerPrescreenService from dependency injection and only turns its return values and
 * exceptions into status codes. Started runs reply 202 with a Location that points at the
 * single-run GET route, so clients can poll the run from there.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.RestApiCatalogue;
using WELVORO.Api.Services.Screener.Prescreen;

namespace WELVORO.Api.Endpoints;

public static partial class ScreenerPrescreenEndpoints
{
    public static void MapScreenerPrescreenEndpoints(this WebApplication app)
    {
        app.MapGet("api/screener/prescreens", (ScreenerPrescreenService svc) =>
            Results.Ok(svc.ListDefinitions()))
            .WithRestContract(false, true)
            .WithName("api-screener-prescreen-list")
            .WithTags(RestApiCatalogueService.TagScreener)
            .Produces<ScreenerPrescreenListResponse>(200);

        app.MapGet("api/screener/prescreen-capabilities", (ScreenerPrescreenService svc) =>
            Results.Ok(svc.GetCapabilities()))
            .WithRestContract(false, true)
            .WithName("api-screener-prescreen-capabilities")
            .WithTags(RestApiCatalogueService.TagScreener)
            .Produces<ScreenerPrescreenCapabilities>(200);

        // A null definition from the service becomes 404. Because routing prefers literal segments
        // over parameters, GET api/screener/prescreens/runs reaches the runs list, not this route
        // with id "runs".
        app.MapGet("api/screener/prescreens/{id}", (string id, ScreenerPrescreenService svc) =>
        {
            var def = svc.GetDefinition(id);
            return def is null ? Results.NotFound(new ErrorResponse("Prescreen not found")) : Results.Ok(def);
        })
        .WithRestContract(false, true)
        .WithName("api-screener-prescreen-get")
        .WithTags(RestApiCatalogueService.TagScreener)
        .Produces<ScreenerPrescreenDefinition>(200)
        .Produces<ErrorResponse>(404);

        // The id comes from the route and the definition from the JSON body. No exception is
        // caught here, so any failure in UpsertDefinition is not turned into the declared 400.
        app.MapPut("api/screener/prescreens/{id}", (string id, ScreenerPrescreenDefinition def, ScreenerPrescreenService svc) =>
        {
            var saved = svc.UpsertDefinition(id, def);
            return Results.Ok(saved);
        })
        .WithRestContract(false, true)
        .WithName("api-screener-prescreen-upsert")
        .WithTags(RestApiCatalogueService.TagScreener)
        .Accepts<ScreenerPrescreenDefinition>("application/json")
        .Produces<ScreenerPrescreenDefinition>(200)
        .Produces<ErrorResponse>(400);

        // DeleteDefinition reports success as a bool, so an unknown id gives 404 rather than an
        // exception.
        app.MapDelete("api/screener/prescreens/{id}", (string id, ScreenerPrescreenService svc) =>
            svc.DeleteDefinition(id)
                ? Results.Ok(new DeletedResponse(id, true, "Prescreen deleted"))
                : Results.NotFound(new ErrorResponse("Prescreen not found")))
            .WithRestContract(false, true)
            .WithName("api-screener-prescreen-delete")
            .WithTags(RestApiCatalogueService.TagScreener)
            .Produces<DeletedResponse>(200)
            .Produces<ErrorResponse>(404);

        // The definition is nullable, so an empty body still reaches StartRunAsync, and the
        // service decides how to handle it.
        app.MapPost("api/screener/prescreens/run", async (ScreenerPrescreenDefinition? def, ScreenerPrescreenService svc) =>
        {
            try
            {
                var run = await svc.StartRunAsync(def).ConfigureAwait(false);
                // The Location path matches the route mapped for GET runs/{runId}, so a returned
                // RunId can be fetched there directly.
                return Results.Accepted($"/api/screener/prescreens/runs/{run.RunId}", run);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new ErrorResponse(ex.Message));
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new ErrorResponse(ex.Message));
            }
        })
        .WithRestContract(false, true)
        .WithName("api-screener-prescreen-run-inline")
        .WithTags(RestApiCatalogueService.TagScreener)
        .Accepts<ScreenerPrescreenDefinition>("application/json")
        .Produces<ScreenerPrescreenRunStarted>(202)
        .Produces<ErrorResponse>(400)
        .Produces<ErrorResponse>(409);

        // Same mapping as the inline run, with one more case: KeyNotFoundException from the id
        // lookup becomes 404. It does not derive from ArgumentException, so the order of these
        // catch blocks does not change which one handles it.
        app.MapPost("api/screener/prescreens/{id}/run", async (string id, ScreenerPrescreenService svc) =>
        {
            try
            {
                var run = await svc.StartRunAsync(id).ConfigureAwait(false);
                return Results.Accepted($"/api/screener/prescreens/runs/{run.RunId}", run);
            }
            catch (KeyNotFoundException ex)
            {
                return Results.NotFound(new ErrorResponse(ex.Message));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new ErrorResponse(ex.Message));
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new ErrorResponse(ex.Message));
            }
        })
        .WithRestContract(true, true)
        .WithName("api-screener-prescreen-run")
        .WithTags(RestApiCatalogueService.TagScreener)
        .Produces<ScreenerPrescreenRunStarted>(202)
        .Produces<ErrorResponse>(400)
        .Produces<ErrorResponse>(404)
        .Produces<ErrorResponse>(409);

        // definitionId binds from the query string and is null when left out. It is passed to
        // ListRuns unchanged.
        app.MapGet("api/screener/prescreens/runs", (string? definitionId, ScreenerPrescreenService svc) =>
            Results.Ok(svc.ListRuns(definitionId)))
            .WithRestContract(false, true)
            .WithName("api-screener-prescreen-runs-list")
            .WithTags(RestApiCatalogueService.TagScreener)
            .Produces<List<ScreenerPrescreenRun>>(200);

        app.MapGet("api/screener/prescreens/runs/{runId}", (string runId, ScreenerPrescreenService svc) =>
        {
            var run = svc.GetRun(runId);
            return run is null ? Results.NotFound(new ErrorResponse("Prescreen run not found")) : Results.Ok(run);
        })
        .WithRestContract(false, true)
        .WithName("api-screener-prescreen-run-get")
        .WithTags(RestApiCatalogueService.TagScreener)
        .Produces<ScreenerPrescreenRun>(200)
        .Produces<ErrorResponse>(404);

        // Cancellation goes to the CancelRun method group instead of an inline lambda. Its
        // metadata declares 200 with a MessageResponse and 404.
        app.MapPost("api/screener/prescreens/runs/{runId}/cancel", CancelRun)
            .WithRestContract(true, true)
            .WithName("api-screener-prescreen-run-cancel")
            .WithTags(RestApiCatalogueService.TagScreener)
            .Produces<MessageResponse>(200)
            .Produces<ErrorResponse>(404);
    }
}
