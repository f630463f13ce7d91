/*
 * Registers four portfolio-optimization routes: deleting a job from history, reading a candidate's
 * live routes or decomposition, and exporting a result to a live setting. Each handler calls
 * PortfolioOptimizationService and turns its outcome into an HTTP result. The delete handler maps
 * a DeleteJob outcome itself. The other three go through RunAsync, which maps
 * PortfolioInsightsException to its own status and code and ArgumentException to 400. The Produces
 * calls only describe the possible responses in endpoint metadata.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class PortfolioOptimizationV2Endpoints
{
    public static IEndpointRouteBuilder MapPortfolioOptimizationV2Endpoints(this IEndpointRouteBuilder app)
    {
        // Fails fast with ArgumentNullException instead of a null dereference at the first Map
        // call.
        ArgumentNullException.ThrowIfNull(app);

        app.MapDelete(
                "/api/portfolio/optimizations/{id}",
                (string id, PortfolioOptimizationService service) =>
                {
                    try
                    {
                        var outcome = service.DeleteJob(id);
                        // Running is checked first, so a job still in progress yields 409; every
                        // outcome other than Running and Deleted is reported as 404.
                        if (outcome == PortfolioOptimizationDeleteOutcome.Running)
                            return Error(409, "JOB_RUNNING", $"Portfolio optimization '{id}' is still running");
                        if (outcome != PortfolioOptimizationDeleteOutcome.Deleted)
                            return Error(404, "NOT_FOUND", $"Portfolio optimization '{id}' was not found");

                        return Results.Ok(new PortfolioOptimizationHistoryDeleteResponse
                        {
                            Id = id,
                            Deleted = true,
                            Message = $"Portfolio optimization '{id}' was removed from history.",
                        });
                    }
                    catch (ArgumentException ex)
                    {
                        // An ArgumentException thrown by DeleteJob becomes a 400 carrying the
                        // exception's message.
                        return Error(400, "BAD_REQUEST", ex.Message);
                    }
                }
            )
            .Produces<PortfolioOptimizationHistoryDeleteResponse>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict);

        // The service is resolved from IServiceProvider inside the lambda, so it is looked up on
        // each request; GetRequiredService throws if it is not registered.
        app.MapGet(
                "/api/portfolio/optimizations/{id}/candidates/{candidateId}/live-routes",
                async (
                    string id,
                    string candidateId,
                    IServiceProvider services,
                    CancellationToken cancellationToken) =>
                    await RunAsync(
                        () => services.GetRequiredService<PortfolioOptimizationService>().GetCandidateLiveRoutes(id, candidateId),
                        cancellationToken
                    )
            )
            .Produces<PortfolioCandidateLiveRoutesResponse>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict);

        // candidateId has no route segment, so minimal APIs bind it from the query string and it
        // may be absent. The nullable JSON body is also optional, and both are passed to
        // ExportLive as received.
        app.MapPost(
                "/api/portfolio/optimizations/{id}/export-live",
                async (
                    string id,
                    string? candidateId,
                    PortfolioLiveExportRequest? request,
                    IServiceProvider services,
                    CancellationToken cancellationToken) =>
                    await RunAsync(
                        () => services.GetRequiredService<PortfolioOptimizationService>().ExportLive(id, candidateId, request),
                        cancellationToken
                    )
            )
            .Accepts<PortfolioLiveExportRequest>("application/json")
            .Produces<LiveSavedSettingRecord>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict);

        // Same shape as the live-routes route; only the service call and the response type differ.
        app.MapGet(
                "/api/portfolio/optimizations/{id}/candidates/{candidateId}/decomposition",
                async (
                    string id,
                    string candidateId,
                    IServiceProvider services,
                    CancellationToken cancellationToken) =>
                    await RunAsync(
                        () => services.GetRequiredService<PortfolioOptimizationService>().GetCandidateDecomposition(id, candidateId),
                        cancellationToken
                    )
            )
            .Produces<PortfolioCandidateDecompositionResponse>(StatusCodes.Status200OK)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict);

        // Returns the builder so registration calls can be chained.
        return app;
    }

    /// <summary>
    /// The factory is invoked inside the try, so exceptions thrown synchronously by it, as well as
    /// those from the awaited task, are mapped.
    /// </summary>
    private static async Task<IResult> RunAsync<T>(Func<Task<T>> factory, CancellationToken cancellationToken)
    {
        try
        {
            var result = await factory().ConfigureAwait(false);
            return Results.Ok(result);
        }
        catch (PortfolioInsightsException ex)
        {
            // Exception types not caught here propagate to the host.
            return Error(ex.StatusCode, ex.ErrorCode, ex.Message);
        }
        catch (ArgumentException ex)
        {
            return Error(400, "BAD_REQUEST", ex.Message);
        }
    }
}
