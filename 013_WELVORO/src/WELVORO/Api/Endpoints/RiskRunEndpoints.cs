/*
 * Maps the risk-run HTTP API under /risk-runs for submitting, listing, reading and cancelling
 * runs, with each handler delegating to RiskRunService. Every handler body runs inside Invoke,
 * which turns known exception types into error responses with fixed status codes, so the handlers
 * only build success results. The Produces declarations describe those statuses in the API
 * description but do not change what is returned.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.RestApiCatalogue;
using ApiErrorCodes = WELVORO.Api.Models.ErrorCodes;

namespace WELVORO.Api.Endpoints;

public static partial class RiskRunEndpoints
{
    /// <summary>
    /// Returns the same builder it was given, so calls can be chained at startup.
    /// </summary>
    public static IEndpointRouteBuilder MapRiskRunEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this prefix, so "" is /risk-runs itself and "/{id}" is
        // /risk-runs/{id}.
        RouteGroupBuilder group = app.MapGroup("/risk-runs").WithTags("RiskRuns");

        group.MapPost(
                "",
                (RiskRunStartRequest request, RiskRunService service, CancellationToken cancellationToken) =>
                    Invoke(async () =>
                    {
                        RiskRun run = await service.SubmitAsync(request, cancellationToken);
                        // Answers 202 rather than 201 because the run is only queued here. The
                        // location path matches the GET "/{id}" route below.
                        return Results.Accepted("/risk-runs/" + run.Id, run);
                    }))
            .WithName("StartRiskRun")
            .WithSummary("Validate and enqueue a versioned risk-stress run")
            .Produces<RiskRun>(StatusCodes.Status202Accepted)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status429TooManyRequests)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        group.MapGet(
                "",
                (int? limit, bool? includeResult, RiskRunService service, CancellationToken cancellationToken) =>
                    Invoke(async () =>
                    {
                        // Omitted query values default to a limit of 50 and no results. The
                        // service takes includeResult after the cancellation token, so the
                        // argument order differs from the lambda's.
                        IReadOnlyList<RiskRunSummary> runs = await service.ListAsync(
                            limit ?? 50,
                            cancellationToken,
                            includeResult ?? false);
                        return Results.Ok(runs);
                    }))
            .WithName("ListRiskRuns")
            .WithSummary("List a bounded set of running/completed risk-stress runs")
            .Produces<IReadOnlyList<RiskRunSummary>>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        // The id arrives as a raw route string and is passed unchanged to the service.
        group.MapGet(
                "/{id}",
                (string id, RiskRunService service, CancellationToken cancellationToken) =>
                    Invoke(async () => Results.Ok(await service.GetAsync(id, cancellationToken))))
            .WithName("GetRiskRun")
            .WithSummary("Read one risk-stress run, including partial failures and result")
            .Produces<RiskRun>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        // Cancellation is a POST on a sub-resource rather than a DELETE, and it responds with the
        // run as the service returns it.
        group.MapPost(
                "/{id}/cancel",
                (string id, RiskRunService service, CancellationToken cancellationToken) =>
                    Invoke(async () => Results.Ok(await service.CancelAsync(id, cancellationToken))))
            .WithRestContract(true, true)
            .WithName("CancelRiskRun")
            .WithSummary("Request cancellation of a queued or running risk-stress run")
            .Produces<RiskRun>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        return app;
    }

    /// <summary>
    /// Catch clauses are tried in order and the first match wins. Any exception type not listed
    /// propagates to the rest of the pipeline.
    /// </summary>
    private static async Task<IResult> Invoke(Func<Task<IResult>> operation)
    {
        try
        {
            return await operation().ConfigureAwait(false);
        }
        catch (RiskRunException exception)
        {
            // The service chooses the status and code itself, so responses such as 404 or 429 come
            // from the exception rather than from this mapping.
            return Error(exception.StatusCode, exception.Code, exception.Message);
        }
        catch (ArgumentException exception)
        {
            // Also catches subclasses such as ArgumentNullException and
            // ArgumentOutOfRangeException, and passes their message to the client.
            return Error(StatusCodes.Status400BadRequest, ApiErrorCodes.InvalidArgument, exception.Message);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException
                                              or InvalidDataException)
        {
            // Parse failures get a fixed message, so the exception's own text is not returned.
            return Error(
                StatusCodes.Status422UnprocessableEntity,
                ApiErrorCodes.InvalidBody,
                "Risk request payload could not be parsed.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Storage and access failures are reported as a retryable 503 rather than as a client
            // error.
            return Error(
                StatusCodes.Status503ServiceUnavailable,
                ApiErrorCodes.ServiceUnavailable,
                "The risk-stress service is temporarily busy. Retry later.");
        }
    }
}
