/*
 * Exposes the factor-risk pipeline over HTTP under one "/risk" route group. Catalog, history-check
 * and research-example reads call FactorRiskDataService directly. The account, holdings and
 * research analyses wrap the caller's body in a RiskRunStartRequest, run it through RiskRunService
 * until it finishes, and return only its factor result. Benchmark runs and persisted-run reads go
 * to their own services. Most handlers pass through GuardInvokeAsync, which turns known exception
 * types into error results with a status code, an error code and a message.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Risk;
using Microsoft.AspNetCore.Http.HttpResults;

namespace WELVORO.Api.Endpoints;

/// <summary>
/// HTTP surface for the factor-model risk pipeline: preflight, catalog, on-demand
/// analysis runs, and analysis of persisted run result files.
/// </summary>
public static partial class FactorRiskEndpoints
{
    public static IEndpointRouteBuilder MapFactorRiskEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this group, so "/data-core/catalog" is served at
        // "/risk/data-core/catalog" under whatever prefix the caller's builder already has.
        var g = app.MapGroup("/risk").WithTags("Risk");

        // Synchronous handler: the catalog is returned as a 200 result without the exception
        // mapping used by the guarded routes.
        g.MapGet("/data-core/catalog", (FactorRiskDataService data)
                => Results.Ok(data.GetCatalog()))
            .WithName("GetFactorRiskDataCatalog")
            .WithSummary("Manifest of shared research/runtime data versions: legacy EOD sources and the new Massive minute catalog")
            .Produces<FactorRiskDataCatalog>();

        // Task.FromResult only wraps a synchronous call. This handler is not routed through
        // GuardAsync, so the exception-to-status mapping in GuardInvokeAsync does not apply to it.
        g.MapPost("/data-core/history-checks", (RiskHistoryPreflightRequest request, FactorRiskDataService data) =>
                Task.FromResult(Results.Ok(data.RunHistoryChecks(request))))
            .WithName("RunRiskHistoryChecks")
            .WithSummary("Preflight date coverage for requested factors, ETF symbols, and portfolio assets")
            .Produces<List<RiskHistoryCheck>>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest);

        // libraryDir is an optional query value and reaches GetResearchExamples as null when the
        // query omits it. Like the history checks, this handler does not go through GuardAsync.
        g.MapGet("/data-core/research-examples", (string? libraryDir, FactorRiskDataService data) =>
                Task.FromResult(Results.Ok(data.GetResearchExamples(libraryDir))))
            .WithName("GetFactorRiskResearchExamples")
            .WithSummary("Read-only deterministic research examples seeded from a managed beta/daily-return workflow configuration directory")
            .Produces<IReadOnlyList<FactorRiskResearchExampleResponse>>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest);

        // ToList materializes the awaited sequence before serialization, so the body is a concrete
        // list. Failures from GetAccountsAsync are mapped by the guard inside Ok.
        g.MapGet("/accounts", (FactorRiskHoldingsDataService holdings, CancellationToken ct) =>
                Ok(async () => (await holdings.GetAccountsAsync(ct).ConfigureAwait(false)).ToList()))
            .WithName("GetFactorRiskAccounts")
            .WithSummary("Configured trading accounts that can be used as holdings snapshots for factor-risk analysis")
            .Produces<List<FactorRiskAccountData>>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        // Inside this class, Ok resolves to the private helper below, not Results.Ok. It awaits
        // the work and wraps the value in a 200 result under the guard. SourceKind tells the run
        // service which request property to read, here FactorPortfolio.
        g.MapPost("/account-analysis", (FactorRiskPortfolioAnalysisRequest request, RiskRunService runs, CancellationToken ct) =>
                Ok(async () =>
                {
                    // Awaits the whole run, so the HTTP request stays open until the run finishes.
                    // A RiskRunException thrown here carries its own status and code, which the
                    // guard copies into the error result.
                    var result = await runs.RunToCompletionAsync(new RiskRunStartRequest
                    {
                        SourceKind = RiskRunSourceKinds.Account,
                        FactorPortfolio = request
                    }, ct);
                    // Only the factor result is returned; the rest of the run result is dropped
                    // from this response.
                    return result.FactorResult;
                }))
            .WithName("RunFactorRiskAccountAnalysis")
            .WithSummary("DEPRECATED: prefer POST /api/v0/risk-runs — Run deterministic factor risk analysis from a configured account and a managed ETF-factor library (blocking compatibility wrapper over the bounded risk-run executor)")
            .Produces<FactorRiskAnalysisResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status429TooManyRequests)
            .Produces<ErrorResponse>(StatusCodes.Status500InternalServerError)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        // Same pattern as the account analysis, but the run is tagged as a holdings source and the
        // body travels in FactorHoldings.
        g.MapPost("/holdings-analysis", (FactorRiskHoldingsAnalysisRequest request, RiskRunService runs, CancellationToken ct) =>
                Ok(async () =>
                {
                    var result = await runs.RunToCompletionAsync(new RiskRunStartRequest
                    {
                        SourceKind = RiskRunSourceKinds.Holdings,
                        FactorHoldings = request
                    }, ct);
                    return result.FactorResult;
                }))
            .WithName("RunFactorRiskHoldingsAnalysis")
            .WithSummary("DEPRECATED: prefer POST /api/v0/risk-runs — Run deterministic factor risk analysis from caller-provided holdings and a managed ETF-factor library (blocking compatibility wrapper over the bounded risk-run executor)")
            .Produces<FactorRiskAnalysisResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status429TooManyRequests)
            .Produces<ErrorResponse>(StatusCodes.Status500InternalServerError)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        // Same pattern again, tagged as a research source, with the body in FactorResearch.
        g.MapPost("/research-analysis", (FactorRiskResearchAnalysisRequest request, RiskRunService runs, CancellationToken ct) =>
                Ok(async () =>
                {
                    var result = await runs.RunToCompletionAsync(new RiskRunStartRequest
                    {
                        SourceKind = RiskRunSourceKinds.Research,
                        FactorResearch = request
                    }, ct);
                    return result.FactorResult;
                }))
            .WithName("RunFactorRiskResearchAnalysis")
            .WithSummary("DEPRECATED: prefer POST /api/v0/risk-runs/research-examples/{id}/run — Run deterministic factor risk analysis from a caller-described factor portfolio and data source (blocking compatibility wrapper over the bounded risk-run executor)")
            .Produces<FactorRiskAnalysisResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status429TooManyRequests)
            .Produces<ErrorResponse>(StatusCodes.Status500InternalServerError)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        // Calls the benchmark service directly rather than the risk-run service. GuardAsync is
        // used with an explicit Results.Ok because the body already builds the IResult.
        g.MapPost("/benchmark-analysis", (FactorRiskBenchmarkRequest request,
                FactorRiskBenchmarkService benchmarks, CancellationToken ct) =>
                GuardAsync(async () => Results.Ok(await benchmarks.RunAsync(request, ct).ConfigureAwait(false))))
            .WithName("RunFactorRiskBenchmarkAnalysis")
            .WithSummary("Run a deterministic no-shrinkage risk comparison: the supplied portfolio vs its beta-free full-source twin (every target asset) vs the target-complete universe portfolio, with each effective exposure profile and an inclusive corollary rule-out list")
            .Produces<FactorRiskBenchmarkResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        // runDirectory does not appear in the route template, so it is bound from the query
        // string. The stored snapshot is returned as loaded.
        g.MapGet("/analyze-run", (string runDirectory,
                FactorRiskSnapshotStore store, CancellationToken ct) =>
                GuardAsync(async () => Results.Ok(await store.LoadAsync(runDirectory, ct).ConfigureAwait(false))))
            .WithName("AnalyzeFactorRiskRun")
            .WithSummary("Analyze a persisted factor risk run result file or per-run working directory")
            .Produces<FactorRiskStoredSnapshot>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        // Here runDirectory comes from a single route segment. The snapshot is loaded first and
        // passed to Read together with the optional file selectors. Its covariance response is
        // then rendered by ToCsv and sent as text/csv instead of JSON.
        g.MapGet("/{runDirectory}/factor-covariance/export", (string runDirectory,
                string? fileName, string? relativePath, string? outputDirectory,
                FactorRiskSnapshotStore store, CancellationToken ct) =>
                GuardAsync(async () =>
                {
                    var snapshot = await store.LoadAsync(runDirectory, ct).ConfigureAwait(false);
                    return Results.Text(
                        FactorRiskCovarianceService.ToCsv(FactorRiskCovarianceService.Read(runDirectory, snapshot, fileName, relativePath, outputDirectory)),
                        "text/csv");
                }))
            .WithName("ExportFactorCovarianceMatrixFromRunDirectory")
            .WithSummary("Export a persisted run result file as CSV")
            .Produces<string>(StatusCodes.Status200OK, "text/csv")
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        // Reads the same covariance data as the export route but returns it as the JSON response
        // object through the guarded Ok helper.
        g.MapGet("/{runDirectory}/factor-covariance", (string runDirectory,
                string? fileName, string? relativePath, string? outputDirectory,
                FactorRiskSnapshotStore store, CancellationToken ct) =>
                Ok(async () =>
                {
                    var snapshot = await store.LoadAsync(runDirectory, ct).ConfigureAwait(false);
                    return FactorRiskCovarianceService.Read(runDirectory, snapshot, fileName, relativePath, outputDirectory);
                }))
            .WithName("GetFactorCovarianceMatrixFromRunDirectory")
            .WithSummary("Read the Ledoit-Wolf factor covariance matrix, residual covariance, and correlations from a persisted run result file")
            .Produces<FactorRiskCovarianceResponse>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status422UnprocessableEntity)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);
        // Returns the original builder, not the group, so further mappings chained by the caller
        // are not placed under "/risk".
        return app;
    }

    /// <summary>
    /// Forwards to GuardInvokeAsync, so every guarded handler shares one exception-to-response
    /// mapping.
    /// </summary>
    private static Task<IResult> GuardAsync(Func<Task<IResult>> body) =>
        GuardInvokeAsync(body);

    /// <summary>
    /// Catch clauses are tried in order and the first match wins. Exception types not listed here
    /// propagate out of the handler unchanged.
    /// </summary>
    private static async Task<IResult> GuardInvokeAsync(Func<Task<IResult>> body)
    {
        try
        {
            return await body().ConfigureAwait(false);
        }
        catch (RiskRunException e)
        {
            // Run failures already carry an HTTP status and error code, and both are passed
            // through as they are.
            return Error(e.StatusCode, e.Code, e.Message);
        }
        catch (FactorRiskException e)
        {
            // Chooses the status from the error code. For example, FactorDataNotFound gives 404,
            // DataMissing gives 400, and any other code gives 422. The original code and message
            // are kept.
            return Error(e.Code == FactorRiskErrorCodes.FactorDataNotFound ? StatusCodes.Status404NotFound
                : e.Code == FactorRiskErrorCodes.DataMissing ? StatusCodes.Status400BadRequest
                : StatusCodes.Status422UnprocessableEntity, e.Code, e.Message);
        }
        catch (PortfolioInsightsException e)
        {
            // Portfolio-insights failures supply their own status and error code, as run failures
            // do.
            return Error(e.StatusCode, e.ErrorCode, e.Message);
        }
        catch (ArgumentException e)
        {
            // Argument errors, which include subclasses such as ArgumentNullException, become 400
            // with the generic BadRequest code and the exception's message.
            return Error(StatusCodes.Status400BadRequest, FactorRiskErrorCodes.BadRequest, e.Message);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException)
        {
            // Both malformed data and unsupported formats become 422 and are labelled DataMissing,
            // carrying the exception's message.
            return Error(StatusCodes.Status422UnprocessableEntity, FactorRiskErrorCodes.DataMissing, e.Message);
        }
        catch (IOException)
        {
            // The exception's own message is replaced by a fixed text, so file system detail is
            // not passed back. The client gets 503 with the DataUnavailable code.
            return Error(StatusCodes.Status503ServiceUnavailable, FactorRiskErrorCodes.DataUnavailable,
                "Factor risk data source is not readable by the runtime process.");
        }
    }

    /// <summary>
    /// Lets handlers return plain values: the value is wrapped in a 200 result inside GuardAsync,
    /// so thrown exceptions become mapped error results.
    /// </summary>
    private static Task<IResult> Ok<T>(Func<Task<T>> work) =>
        GuardAsync(async () => Results.Ok(await work().ConfigureAwait(false)));
}
