/*
 * Exposes HTTP endpoints for research reports, comparisons, walk-forward analysis, batch
 * summaries, parity verdicts and a request template, and hands the computation to
 * ResearchParityService and related services. Endpoints that read a stored backtest go through
 * Load. Load validates the id, checks artifact access, requires any in-memory job to be completed
 * and persists its result before reading the stored header. Comparison calls Load for both sides,
 * or builds a buy-and-hold side when the candidate id is blank. Handlers with a try block catch
 * only exceptions accepted by Expected and turn them into a 400 through Failure; any other
 * exception propagates.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Net.WebSockets;
using System.Text.Json;

namespace WELVORO.Api.Endpoints;

public static class ResearchParityEndpoints
{
    /// <summary>
    /// Registers every route on the given builder and returns the same builder so calls can chain.
    /// The template GET and the four POST routes pass their input straight to a static service with
    /// no try/catch, so errors thrown there are not converted by Failure.
    /// </summary>
    public static IEndpointRouteBuilder MapResearchParityEndpoints(this IEndpointRouteBuilder app)
    {
        // The template is RequestTemplateJson, read as a request.
        app.MapGet("/api/v1/optimization/portfolio/strategy-research/request-template", () => Results.Ok(JsonSerializer.Deserialize<PortfolioOptimizationRequest>(RequestTemplateJson, WELVORO.Api.Serialization.WelvoroJsonOptions.Create())))
            .WithTags(Localization.Messages.Dvm()).WithSummary("Get portfolio strategy-optimization request template").Produces<PortfolioOptimizationRequest>();
        // The {id} route value is not bound to any handler parameter, so the copy is driven only
        // by the request body.
        app.MapPost("/api/v1/research/backtest-results/{id}/liquidity-copy", (ResearchLiquidityCopyRequest request) =>
                Results.Ok(ResearchLiquidityCopyService.Copy(request)))
            .WithTags(Localization.Messages.DWH()).WithSummary("Copy one backtest result with liquidity controls enforced").WithDescription(Localization.Messages.DWI())
            .Produces<ResearchLiquidityCopyResponse>().Produces<ErrorResponse>(400);
        app.MapPost("/api/v1/research/group-preview", (ResearchGroupPreviewRequest request) =>
                Results.Ok(ResearchParityService.GroupPreview(request)))
            .WithTags(Localization.Messages.DWe()).WithSummary("Submit a direct Massive group-count preview")
            .Produces<ResearchGroupPreviewResponse>().Produces<ErrorResponse>(400);
        app.MapGet("/api/v1/research/backtests/{id}/report.json", async (string id, BacktestService backtests, ResultSerializer serializer, JobHistoryCatalogService history) =>
        {
            try
            {
                // Load runs first, so the validation, access and job-status checks apply before
                // any trades are read.
                var result = await Load(id, backtests, serializer, history);
                // Trades are read separately from the header. A null result means none were
                // stored.
                var trades = await ResearchV2Endpoints.LoadAllTradesAsync(serializer, id);
                // Stats are computed in the result's reporting currency. A null trade list becomes
                // a KeyNotFoundException, which Expected accepts, so it returns 400.
                var stats = BacktestTradeStatsCalculator.Compute(id, result.PortfolioReportingCurrency, trades ?? throw new KeyNotFoundException(Localization.Messages.FdK()));
                return Results.Ok(ResearchParityService.Report(result, stats));
            }
            catch (Exception error) when (Expected(error)) { return Failure(error); }
        }).WithTags(Localization.Messages.kc()).WithSummary("Export versioned result report").Produces<ResearchReportResponse>()
        .Produces<ErrorResponse>(400).Produces<ErrorResponse>(404).Produces<ErrorResponse>(409);
        app.MapGet("/api/v1/research/backtests/{id}/walk-forward/analysis", async (string id, string? source, WalkForwardService service) =>
        {
            try
            {
                // This route validates the id itself because it does not use Load, and it skips
                // the artifact access check that Load performs.
                global::App.Conversion.NameValidation.ValidateName(id, Localization.Messages.iX());
                var job = service.GetJob(id);
                // An in-memory job takes priority. The persisted result is only queried when no
                // job is found, and the job response is built with null for both remaining
                // arguments.
                var response = job is null
                    ? await service.GetResultAsync(id)
                    : service.CreateResultResponse(job, null, null);
                // A missing response throws KeyNotFoundException. A missing source query value
                // falls back to a default from the message catalog.
                return Results.Ok(ResearchParityService.WalkForward(response ?? throw new KeyNotFoundException(Localization.Messages.Fdk()), source ?? Localization.Messages.TJ()));
            }
            catch (Exception error) when (Expected(error)) { return Failure(error); }
        }).WithTags(Localization.Messages.DWb()).WithSummary("Normalize explicit or Massive-derived opportunity analysis")
        .Produces<WalkForwardAnalysisResponse>().Produces<ErrorResponse>(400).Produces<ErrorResponse>(404).Produces<ErrorResponse>(409);
        // Only the Entries collection is passed on, so any other fields on the request are ignored
        // here.
        app.MapPost("/api/v1/research/batch-analyses", (ResearchBatchAnalysisRequest request) => Results.Ok(ResearchParityService.BatchAnalysis(request.Entries)))
            .WithTags(Localization.Messages.DWD()).WithSummary("Summarize read-only candidate backtests").Produces<ResearchBatchAnalysisResponse>().Produces<ErrorResponse>(400);
        app.MapPost("/api/v1/walk-forward/verdicts", (ResearchParityVerdictRequest request) => Results.Ok(ResearchParityService.Verdict(request)))
            .WithTags(Localization.Messages.Dvm()).WithSummary("Compute complete external parity classification").Produces<ResearchParityVerdictResponse>();

        // Uses the same Comparison as the JSON route and renders it as CSV text, with the content
        // type matching the one declared in Produces.
        app.MapGet("/api/v1/research/backtests/{optimizationId}/compare/{candidateId}.csv", async (string optimizationId, string candidateId, BacktestService backtests, ResultSerializer serializer, JobHistoryCatalogService history) =>
        {
            try
            {
                var comparison = await Comparison(optimizationId, candidateId, backtests, serializer, history);
                return Results.Text(ResearchParityService.ComparisonCsv(comparison), Localization.Messages.DtL());
            }
            catch (Exception error) when (Expected(error)) { return Failure(error); }
        }).WithTags(Localization.Messages.kc()).WithSummary("Export enforced candidate-versus-optimization comparison").Produces<string>(StatusCodes.Status200OK, Localization.Messages.DtL())
        .Produces<ErrorResponse>(400).Produces<ErrorResponse>(404).Produces<ErrorResponse>(409);
        app.MapGet("/api/v1/research/backtests/{optimizationId}/compare/{candidateId}", async (string optimizationId, string candidateId, BacktestService backtests, ResultSerializer serializer, JobHistoryCatalogService history) =>
        {
            // JSON counterpart of the CSV route. Both share the same loading and the same error
            // mapping.
            try { return Results.Ok(await Comparison(optimizationId, candidateId, backtests, serializer, history)); }
            catch (Exception error) when (Expected(error)) { return Failure(error); }
        }).WithTags(Localization.Messages.kc()).WithSummary("Compare enforced candidate against optimization metrics and portfolio equity").Produces<ResearchComparisonResponse>().Produces<ErrorResponse>(400).Produces<ErrorResponse>(404).Produces<ErrorResponse>(409);
        return app;
    }
    /// <summary>
    /// Builds the optimization side from its stored result, then either a buy-and-hold baseline or
    /// a second stored result, and compares them in the optimization's reporting currency.
    /// </summary>
    private static async Task<ResearchComparisonResponse> Comparison(string optimizationId, string candidateId, BacktestService backtests, ResultSerializer serializer, JobHistoryCatalogService history)
    {
        var optimization = await Load(optimizationId, backtests, serializer, history);
        ResearchComparisonSide candidateSide;
        // A blank or whitespace candidate id selects the buy-and-hold baseline instead of a second
        // backtest.
        if (string.IsNullOrWhiteSpace(candidateId))
        {
            // The baseline reads bars persisted under the optimization id. The service supplies
            // the request and the maxBars limit through the callback.
            candidateSide = await ResearchParityService.LoadBuyHoldAsync(optimization, async (request, maxBars) => await serializer.LoadPersistedBarsAsync(optimizationId, request, maxBars));
        }
        else
        {
            var candidate = await Load(candidateId, backtests, serializer, history);
            // Both sides must report in the same currency. A mismatch throws ArgumentException,
            // which Expected maps to 400.
            if (optimization.PortfolioReportingCurrency != candidate.PortfolioReportingCurrency) throw new ArgumentException(Localization.Messages.eDO());
            candidateSide = ResearchParityService.Side(candidate);
        }
        return ResearchParityService.Compare(ResearchParityService.Side(optimization), candidateSide, optimization.PortfolioReportingCurrency);
    }
    /// <summary>
    /// Returns the stored result header for a backtest id, enforcing name validation and artifact
    /// access first.
    /// </summary>
    private static async Task<BacktestResultResponse> Load(string id, BacktestService backtests, ResultSerializer serializer, JobHistoryCatalogService history)
    {
        global::App.Conversion.NameValidation.ValidateName(id, Localization.Messages.iX());
        var access = await history.CheckBacktestArtifactAccessAsync(id);
        // A denied access check stops the load before any job state is touched, and the access
        // error text becomes the response message.
        if (!access.Allowed) throw new InvalidDataException(access.Error);
        var job = backtests.GetJob(id);
        if (job is not null)
        {
            // Any in-memory job that is not Completed is rejected, whether it is still running or
            // has ended another way.
            if (job.Status != BacktestJobStatus.Completed) throw new InvalidDataException(Localization.Messages.eDo());
            // Persists an in-memory result before the header is read below, so a just-finished job
            // is served from storage like older ones.
            if (job.Result is not null) await serializer.SaveResultsAsync(id, job);
        }
        // Both a null header wrapper and a null Header inside it raise KeyNotFoundException.
        var header = await serializer.LoadResultHeaderAsync(id); return header?.Header ?? throw new KeyNotFoundException(Localization.Messages.eDP());
    }
    /// <summary>
    /// In a pattern, 'and' binds tighter than 'or', so OperationCanceledException matches only when
    /// it is not a TaskCanceledException. Task cancellations, like any type not listed, escape the
    /// handler's catch.
    /// </summary>
    private static bool Expected(Exception error) => error is ArgumentException or InvalidOperationException or KeyNotFoundException or InvalidDataException or ObjectDisposedException or OperationCanceledException and not TaskCanceledException or HttpRequestException or TimeoutException or WebSocketException or System.Net.Sockets.SocketException or BacktestCapabilityException or JsonException or FormatException;
    /// <summary>
    /// Every accepted error produces a 400 whose body carries only the exception message.
    /// </summary>
    private static IResult Failure(Exception error) => Results.BadRequest(new ErrorResponse { Error = error.Message });
    /// <summary>
    /// The template is deserialized afresh on each GET. A malformed edit therefore surfaces as a
    /// JsonException at request time, in a handler with no try/catch.
    /// </summary>
    private const string RequestTemplateJson =
@"{
  ""strategies"": [],
  ""startDate"": ""2024-01-01T00:00:00Z"",
  ""endDate"": ""2026-01-01T00:00:00Z"",
  ""startingCash"": 10000,
  ""portfolioReportingCurrency"": ""USD"",
  ""constraints"": {
    ""minActiveStrategies"": 1,
    ""maxActiveStrategies"": 10,
    ""maxSingleStrategyWeight"": 0.6,
    ""maxDrawdownPct"": 30,
    ""maxEquityJumpPct"": 8,
    ""equityJumpPercentile"": 100,
    ""maxGrossExposure"": null,
    ""maxNetExposure"": null,
    ""maxPairwiseCorrelation"": 0.92,
    ""correlationWindowDays"": 60,
    ""maxTurnover"": null
  },
  ""fitness"": {
    ""returnWeight"": 1,
    ""timeWeightedTradeProfitWeight"": 0,
    ""drawdownPenaltyWeight"": 1,
    ""jumpPenaltyWeight"": 1,
    ""diversityWeight"": 0,
    ""profitFactorWeight"": 0.25,
    ""winRateWeight"": 0.1,
    ""rollingStabilityWeight"": 0.1,
    ""tradeCountWeight"": 0,
    ""minTotalTrades"": null,
    ""equityLinearityWeight"": 0,
    ""weightConcentrationPenaltyWeight"": 0,
    ""maxWeightConcentration"": null,
    ""infeasiblePenalty"": 2000
  },
  ""search"": {
    ""populationSize"": 96,
    ""maxGenerations"": 14,
    ""maxEvaluations"": 1200,
    ""eliteCount"": 4,
    ""mutationRate"": 0.14,
    ""crossoverRate"": 0.82,
    ""tournamentSize"": 4,
    ""maxDegreeOfParallelism"": 4,
    ""feasibilitySearchNodeBudget"": 100000
  },
  ""aggregationModel"": ""UtcDailyCloseReturnSleeveV1"",
  ""rollingStability"": {
    ""enabled"": true,
    ""method"": ""RollingStability"",
    ""burnInDays"": 252,
    ""evaluationWindowDays"": 63,
    ""stepDays"": 21,
    ""minWindows"": 3
  },
  ""randomSeed"": 20260222
}";
}
