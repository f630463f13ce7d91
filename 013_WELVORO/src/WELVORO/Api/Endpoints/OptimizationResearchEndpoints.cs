/*
 * Exposes three read-only GET routes that turn stored optimization output into research
 * diagnostics. Each handler validates its route names, checks that the artifacts may be read,
 * loads the persisted data and hands the analysis to OptimizationResearchService. The surface and
 * candidate handlers share one order of steps: validate jobId, ask JobHistoryCatalogService for an
 * access decision, then load the run summary through OptimizationResultSerializer before reading
 * anything else. The frontier handler uses PortfolioOptimizationService for both job status and
 * results. Exceptions become error responses: ArgumentException gives 400 and InvalidDataException
 * gives 409 quarantined; KeyNotFoundException gives 404 only on the surface route.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;
using App.Conversion;
using ApiErrorCodes = WELVORO.Api.Models.ErrorCodes;

namespace WELVORO.Api.Endpoints;

public static partial class OptimizationResearchEndpoints
{
    /// <summary>
    /// Returns the same builder so startup code can chain further mappings. The Produces calls only
    /// describe the 200, 400, 404 and 409 shapes in the API metadata; they do not change what the
    /// handlers return.
    /// </summary>
    public static IEndpointRouteBuilder MapOptimizationResearchEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(
                "/api/v1/optimize/{jobId}/surface",
                GetSurfaceAsync)
            .WithSummary("Analyze a completed optimization surface")
            .WithDescription("Builds catalog-independent Pareto, parameter-surface, boundary, and robustness diagnostics for one immutable completed optimization table.")
            .WithTags("Optimization Research")
            .Produces<OptimizationSurfaceResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict);

        app.MapGet(
                "/api/v1/optimize/{jobId}/candidates/{candidateId}/backtest-requests",
                GetCandidateRequestsAsync)
            .WithSummary("Build deterministic PRFC and OOS commands for an optimization candidate")
            .WithDescription("Reconstructs exact train, forward-test, and OOS BacktestRequest resources from one immutable optimization candidate.")
            .WithTags("Optimization Research")
            .Produces<OptimizationCandidateRequestsResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict);

        app.MapGet(
                "/api/v1/optimize/{jobId}/frontier",
                GetFrontierAsync)
            .WithSummary("Analyze a completed portfolio optimization frontier")
            .WithDescription("Builds frontier diagnostics for the candidates of one completed portfolio optimization.")
            .WithTags("Portfolio Research")
            .Produces<PortfolioFrontierResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict);

        return app;
    }

    /// <summary>
    /// Every query parameter is optional, and the defaults are filled in when AnalyzeSurface is
    /// called. serializer and jobs are declared nullable but are dereferenced with !, so the
    /// handler needs both to resolve from the service container.
    /// </summary>
    private static async Task<IResult> GetSurfaceAsync(
        string jobId,
        string? kind,
        double? trainFraction,
        int? max3dPoints,
        int? tableLimit,
        string? xParam,
        string? yParam,
        string? zValue,
        OptimizationResultSerializer? serializer,
        JobHistoryCatalogService? jobs,
        CancellationToken cancellationToken)
    {
        try
        {
            NameValidation.ValidateName(jobId, nameof(jobId));
            // The access check runs before any artifact is read, so a blocked job never reaches
            // the serializer. When Allowed is false, access.Error is expected to carry the
            // message.
            ArtifactAccessDecision access = await jobs!.CheckOptimizationArtifactAccessAsync(jobId).ConfigureAwait(false);
            if (!access.Allowed)
                return Error(409, ApiErrorCodes.ResearchArtifactQuarantined, access.Error!);

            // Only the run summary is loaded first, so the status check can reject an unfinished
            // run before the table and its rows are loaded.
            OptimizationResultResponse? summary = await serializer!
                .LoadOptimizationRunSummaryAsync(jobId)
                .ConfigureAwait(false);
            if (summary is null)
                return Error(404, ApiErrorCodes.ResearchRunSummaryNotFound, $"Run summary for optimization '{jobId}' was not found.");

            if (!IsTerminal(summary.Status))
                return Error(409, ApiErrorCodes.ResearchRunSummaryIncomplete, "Phase 1 research surfaces require a completed optimization.");

            // A null table is turned into an InvalidDataException inside the argument list. The
            // catch below maps it to a 409 quarantined response, not a 404.
            OptimizationResultResponse? table = await serializer.LoadOptimizationSummaryAndRowsAsync(jobId)
                .ConfigureAwait(false);
            // With an empty query string, the analysis uses kind Objective, trainFraction 0.75,
            // max3dPoints 0 and tableLimit 100. xParam, yParam and zValue stay null.
            return Results.Ok(OptimizationResearchService.AnalyzeSurface(
                table ?? throw new InvalidDataException("Optimization run manifest did not contain its completed base request."),
                kind ?? OptimizationSurfaceKinds.Objective,
                trainFraction ?? 0.75,
                max3dPoints ?? 0,
                tableLimit ?? 100,
                xParam,
                yParam,
                zValue,
                cancellationToken));
        }
        catch (ArgumentException ex)
        {
            return Error(400, ApiErrorCodes.InvalidResearchQuery, ex.Message);
        }
        catch (KeyNotFoundException ex)
        {
            // Only this handler catches KeyNotFoundException. In the candidate and frontier
            // handlers it is not caught here.
            return Error(404, ApiErrorCodes.ResearchRunNotFound, ex.Message);
        }
        catch (InvalidDataException ex)
        {
            return Error(409, ApiErrorCodes.ResearchArtifactQuarantined, ex.Message);
        }
    }

    /// <summary>
    /// Takes no CancellationToken, so the loads below run to completion even if the client
    /// disconnects.
    /// </summary>
    private static async Task<IResult> GetCandidateRequestsAsync(
        string jobId,
        string candidateId,
        OptimizationResultSerializer? serializer,
        JobHistoryCatalogService? jobs)
    {
        try
        {
            NameValidation.ValidateName(jobId, nameof(jobId));
            // Both route values are checked before storage is touched, because both are used to
            // locate stored artifacts.
            NameValidation.ValidateName(candidateId, nameof(candidateId));
            ArtifactAccessDecision access = await jobs!.CheckOptimizationArtifactAccessAsync(jobId).ConfigureAwait(false);
            if (!access.Allowed)
                return Error(409, ApiErrorCodes.ResearchArtifactQuarantined, access.Error!);

            OptimizationResultResponse? summary = await serializer!
                .LoadOptimizationRunSummaryAsync(jobId)
                .ConfigureAwait(false);
            if (summary is null)
                return Error(404, ApiErrorCodes.ResearchRunSummaryNotFound, $"Run summary for optimization '{jobId}' was not found.");

            // The candidate row must exist before its backtest is loaded. A missing row is a 404,
            // while a damaged backtest further down is a 409.
            OptimizationBacktestResultDto? candidate = await serializer
                .LoadOptimizationCandidateAsync(jobId, candidateId)
                .ConfigureAwait(false);
            if (candidate is null)
                return Error(404, ApiErrorCodes.ResearchCandidateNotFound, $"Optimization candidate '{candidateId}' was not found in run '{jobId}'.");

            BacktestResultResponse? backtest = await serializer
                .LoadOptimizationBacktestAsync(jobId, candidateId)
                .ConfigureAwait(false);
            // The null-conditional chain treats a missing backtest, a missing manifest and a
            // missing request all the same way, as the quarantined 409 below.
            BacktestRequest? request = backtest?.RunManifest?.Request;
            if (request is null)
                return Error(409, ApiErrorCodes.ResearchArtifactQuarantined, "Optimization candidate backtest did not contain its run manifest request.");

            // Pairs the run's base request from the summary with the candidate's exact request,
            // from which the service builds the train, forward-test and OOS commands.
            return Results.Ok(OptimizationResearchService.CandidateRequests(
                jobId,
                candidateId,
                summary.Request,
                request));
        }
        catch (ArgumentException ex)
        {
            return Error(400, ApiErrorCodes.InvalidResearchQuery, ex.Message);
        }
        catch (InvalidDataException ex)
        {
            return Error(409, ApiErrorCodes.ResearchArtifactQuarantined, ex.Message);
        }
    }

    private static async Task<IResult> GetFrontierAsync(
        string jobId,
        PortfolioOptimizationService portfolio,
        CancellationToken cancellationToken)
    {
        try
        {
            NameValidation.ValidateName(jobId, nameof(jobId));
            // The property pattern matches only when GetJob returns a job whose status is
            // PersistenceFailed. An unknown job, or one with any other status, goes on to the
            // result lookup.
            if (portfolio.GetJob(jobId) is { Status: PortfolioJobStatus.PersistenceFailed })
                return Error(409, ApiErrorCodes.ResearchArtifactQuarantined, "Portfolio optimization artifacts are quarantined.");

            PortfolioOptimizationResult? result = await portfolio
                .GetResultAsync(jobId, cancellationToken)
                .ConfigureAwait(false);
            if (result is null)
                return Error(
                    404,
                    ApiErrorCodes.ResearchFrontierRequired,
                    $"Completed portfolio optimization '{jobId}' was not found.");

            // The enum status is turned into a string so the same IsTerminal check as the surface
            // route applies.
            if (!IsTerminal(result.Status.ToString()))
                return Error(409, ApiErrorCodes.ResearchRunSummaryIncomplete, "Frontier analysis requires a completed portfolio optimization.");

            // Only the candidate list and the job id go into the frontier analysis.
            return Results.Ok(OptimizationResearchService.Frontier(jobId, result.Candidates));
        }
        catch (ArgumentException ex)
        {
            return Error(400, ApiErrorCodes.InvalidResearchQuery, ex.Message);
        }
        catch (InvalidDataException ex)
        {
            return Error(409, ApiErrorCodes.ResearchArtifactQuarantined, ex.Message);
        }
    }
}
