/*
 * Registers three HTTP routes for factor-risk runs: save a run from a factor set and snapshot,
 * list runs with an optional limit, and fetch one run by id. Each route calls FactorRiskRunService
 * through the shared Execute wrapper. Execute returns 200 OK with the service result, or converts
 * known exceptions into error responses with matching status codes. The Produces calls declare
 * those same codes for each route.
 */
using WELVORO.Api.Mapping;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Endpoints;

public static partial class FactorRiskRunEndpoints
{
    public static IEndpointRouteBuilder MapFactorRiskRunEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup(ApiPaths.FactorRiskRuns).WithTags(EndpointTags.FactorRiskRuns);

        // The request fields are passed through unchecked, so any validation must raise one of the
        // exceptions Execute handles to become a 400, 404 or 422 response.
        group.MapPost(ApiPaths.FactorRiskRunsRoot, (FactorRiskRunSaveRequest request, FactorRiskRunService service, CancellationToken ct) =>
                Execute(() => service.SaveOpenPositionRunAsync(request.FactorSetId, request.SnapshotId, request.Name, ct)))
            .WithName(EndpointNames.SaveFactorRiskRun)
            .WithSummary("Saves a symbolic factor-risk run from an already resolved factor set.")
            .Produces<FactorRiskSavedRun>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        // The limit is nullable, so omitting the query parameter passes null to the service.
        // Unlike the other routes, no 404 is declared here.
        group.MapGet(ApiPaths.FactorRiskRunsRoot, (int? limit, FactorRiskRunService service, CancellationToken ct) =>
                Execute(() => service.ListRunsAsync(limit, ct)))
            .WithName(EndpointNames.ListFactorRiskRuns)
            .WithSummary("Lists saved factor-risk runs.")
            .Produces<FactorRiskRunListResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        group.MapGet(ApiPaths.RunByIdPath, (string id, FactorRiskRunService service, CancellationToken ct) =>
                Execute(() => service.GetRunAsync(id, ct)))
            .WithName(EndpointNames.GetFactorRiskRun)
            .WithSummary("Returns a saved factor-risk run by id.")
            .Produces<FactorRiskSavedRun>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        return app;
    }

    /// <summary>
    /// Only FactorRiskException, ArgumentException and IOException are caught; any other exception
    /// propagates out of the endpoint unhandled.
    /// </summary>
    private static async Task<IResult> Execute<T>(Func<Task<T>> action)
    {
        try
        {
            return Results.Ok(await action().ConfigureAwait(false));
        }
        catch (FactorRiskException ex)
        {
            // Not-found codes give 404, request or validation codes give 400, and every other code
            // gives 422. For example, FactorSetInvalid yields 400, and a new code not listed here
            // falls through to 422.
            var statusCode = ex.Code is FactorRiskErrorCodes.FactorSetNotFound or FactorRiskErrorCodes.FactorRiskRunNotFound
                ? StatusCodes.Status404NotFound
                : ex.Code is FactorRiskErrorCodes.InvalidRequest or FactorRiskErrorCodes.FactorRiskRunInvalidName or FactorRiskErrorCodes.FactorSetInvalid
                    ? StatusCodes.Status400BadRequest
                    : StatusCodes.Status422UnprocessableEntity;
            return Error(statusCode, ex.Code, ex.Message);
        }
        catch (ArgumentException ex)
        {
            return Error(StatusCodes.Status400BadRequest, FactorRiskErrorCodes.FactorRiskRunInvalidRequest, ex.Message);
        }
        catch (IOException)
        {
            // The exception text is dropped and replaced with a fixed storage message, so I/O
            // details never reach the response.
            return Error(
                StatusCodes.Status503ServiceUnavailable,
                FactorRiskErrorCodes.FactorRiskRunUnavailable,
                FactorRiskMessages.StorageUnavailable);
        }
    }
}
