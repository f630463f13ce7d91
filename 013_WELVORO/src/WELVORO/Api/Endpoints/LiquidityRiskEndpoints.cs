/*
 * Exposes liquidity risk HTTP routes under /api/liquidity-risk: a catalog read and two POST
 * analyses, one fed by bar data and one by holdings. Each analysis wraps its request in a
 * RiskRunStartRequest tagged with a source kind and runs it to completion through RiskRunService.
 * It then returns only the run's liquidity result. Every handler goes through ExecuteAsync, which
 * turns a success into 200 and maps known exception types to ErrorResponse bodies with matching
 * status codes.
 */
using System.Runtime.CompilerServices;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
using WELVORO.Core.Risk;
using Microsoft.AspNetCore.Http.HttpResults;

namespace WELVORO.Api.Endpoints;

public static partial class LiquidityRiskEndpoints
{
    public static IEndpointRouteBuilder MapLiquidityRiskEndpoints(this IEndpointRouteBuilder app)
    {
        // Routes below are relative to this group prefix and share its tag, so "/catalog" resolves
        // to /api/liquidity-risk/catalog.
        var group = app.MapGroup("/api/liquidity-risk").WithTags("Liquidity Risk");

        group.MapGet("/catalog", GetCatalog)
             .WithName("GetLiquidityRiskCatalog")
             .WithSummary("Return portal catalogs and default parameter values for liquidity risk runs")
             .Produces<LiquidityRiskCatalog>(200);

        // The Produces calls only describe possible responses for API metadata; the statuses
        // actually returned come from ExecuteAsync.
        group.MapPost("/analyze-bars", AnalyzeBars)
             .WithName("AnalyzeLiquidityRiskBars")
             .WithSummary("Run a liquidity risk model evaluation from already-loaded OHLCV bars")
             .Produces<LiquidityRiskAnalysisResponse>(200)
             .Produces<ErrorResponse>(400)
             .Produces<ErrorResponse>(404)
             .Produces<ErrorResponse>(409)
             .Produces<ErrorResponse>(422)
             .Produces<ErrorResponse>(429)
             .Produces<ErrorResponse>(500)
             .Produces<ErrorResponse>(503);

        group.MapPost("/analyze-holdings", AnalyzeHoldings)
             .WithName("AnalyzeLiquidityRiskHoldings")
             .WithSummary("Run a liquidity exit model evaluation from already-loaded current holdings and volume bars")
             .Produces<LiquidityRiskAnalysisResponse>(200)
             .Produces<ErrorResponse>(400)
             .Produces<ErrorResponse>(404)
             .Produces<ErrorResponse>(409)
             .Produces<ErrorResponse>(422)
             .Produces<ErrorResponse>(429)
             .Produces<ErrorResponse>(500)
             .Produces<ErrorResponse>(503);

        return app;
    }

    /// <summary>
    /// Build is synchronous, so its value is wrapped in a completed task in order to reuse the
    /// shared error mapping in ExecuteAsync.
    /// </summary>
    private static Task<IResult> GetCatalog()
        => ExecuteAsync(() => Task.FromResult(LiquidityRiskCatalogService.Build()));

    private static async Task<LiquidityRiskAnalysisResponse> RunBarsAnalysisAsync(
        LiquidityRiskResearchRequest request,
        RiskRunService service,
        CancellationToken cancellationToken)
    {
        // The request goes in the LiquidityResearch slot with the RecentBars source kind; the
        // holdings path below fills the LiquidityHoldings slot with its own kind instead.
        var run = await service.RunToCompletionAsync(new RiskRunStartRequest
        {
            SourceKind = RiskRunSourceKinds.RecentBars,
            LiquidityResearch = request
        }, cancellationToken);
        // The handler returns only the run's liquidity result, not the run record itself.
        return run.LiquidityResult!;
    }

    private static async Task<LiquidityRiskAnalysisResponse> RunHoldingsAnalysisAsync(
        LiquidityRiskHoldingsRequest request,
        RiskRunService service,
        CancellationToken cancellationToken)
    {
        var run = await service.RunToCompletionAsync(new RiskRunStartRequest
        {
            SourceKind = RiskRunSourceKinds.LiquidityHoldings,
            LiquidityHoldings = request
        }, cancellationToken);
        return run.LiquidityResult!;
    }

    private static Task<IResult> AnalyzeBars(
        LiquidityRiskResearchRequest request,
        RiskRunService service,
        CancellationToken cancellationToken)
        => ExecuteAsync(() => RunBarsAnalysisAsync(request, service, cancellationToken));

    private static Task<IResult> AnalyzeHoldings(
        LiquidityRiskHoldingsRequest request,
        RiskRunService service,
        CancellationToken cancellationToken)
        => ExecuteAsync(() => RunHoldingsAnalysisAsync(request, service, cancellationToken));

    /// <summary>
    /// Catch clauses are tried from top to bottom and the first match wins, so the two domain
    /// exception handlers run before the broader ArgumentException one. Exceptions that match no
    /// clause propagate to the caller.
    /// </summary>
    private static async Task<IResult> ExecuteAsync<T>(Func<Task<T>> action)
    {
        try
        {
            // The awaited value becomes the 200 response body; ConfigureAwait(false) lets the
            // continuation run without the captured context.
            return Results.Ok(await action().ConfigureAwait(false));
        }
        catch (RiskRunException ex)
        {
            // RiskRunException carries its own status and error code, so the run service decides
            // the HTTP status here.
            return Error(
                ex.StatusCode,
                ex.Code,
                ex.Message);
        }
        catch (LiquidityRiskException ex)
        {
            return Error(
                StatusCodes.Status400BadRequest,
                ex.Code,
                ex.Message);
        }
        catch (ArgumentException ex)
        {
            // This also covers ArgumentNullException and ArgumentOutOfRangeException, which derive
            // from ArgumentException, and returns their message.
            return Error(StatusCodes.Status400BadRequest, ErrorCodes.ValidationFailed, ex.Message);
        }
        catch (OverflowException)
        {
            // The overflow's own message is dropped in favour of a fixed limit message.
            return Error(
                StatusCodes.Status400BadRequest,
                ErrorCodes.LiquidityRequestTooLarge,
                "Liquidity risk evaluation exceeds supported limits");
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            // The filter restricts this clause to the two data-format exception types; both become
            // 422 with the exception's message.
            return Error(
                StatusCodes.Status422UnprocessableEntity,
                ErrorCodes.LiquidityMarketData,
                ex.Message);
        }
        catch (IOException)
        {
            // IO failures become 503 with a generic message, so the exception text is never sent
            // back.
            return Error(
                StatusCodes.Status503ServiceUnavailable,
                ErrorCodes.ResearchUnavailable,
                LiquidityRiskErrorMessages.GenericResearchUnavailable);
        }
    }
}
