/*
 * Serves a job's portfolio optimization results over HTTP: one page of a candidate's backtest
 * orders, a file export of the candidate summary, and sensitivity points built from the summary's
 * candidates. Each handler gets its data from PortfolioOptimizationService or
 * PortfolioOptimizationResultSerializer. A job with no data becomes a 404 error response. The
 * orders handler loads the candidate state before it asks for a page, because the page query is
 * filtered by that state.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Analytics.Series;
using Microsoft.AspNetCore.Http;

// ReSharper disable MethodHasAsyncOverload

// ReSharper disable UnusedLocalFunctionReturnValue

public partial class Program
{
    private static async Task<IResult> GetCandidateBacktestOrdersAsync(string jobId, string candidateId, int? skip,
                                                                       int? take, string? scope,
                                                                       PortfolioOptimizationService service,
                                                                       PortfolioOptimizationResultSerializer serializer,
                                                                       CancellationToken cancellationToken)
    {
        var context = new BacktestOrderPageContext();
        // A missing skip becomes 0. A negative skip is rejected below before any loading.
        context.Skip = skip.GetValueOrDefault();
        // A missing take becomes 250. Only 1 through 5000 passes, so take=0 or take=5001 returns
        // 400 and take=5000 succeeds.
        var pageSize = take.GetValueOrDefault(250);
        if (context.Skip < 0)
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.Bfg() });
        if (pageSize < 1 || pageSize > 5000)
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.BAL() });

        try
        {
            // The state must be stored on the context first: the page query uses its
            // InstrumentIdsByStrategy, and the order mapping below is bound to this context.
            context.State = await LoadCandidateStateAsync(jobId, candidateId, scope, service, serializer,
                cancellationToken);
            // A null page is turned into KeyNotFoundException, so the catch below answers it as
            // 404 like a missing candidate.
            var page = await serializer.LoadSourceOrdersPageAsync(jobId, context.State.InstrumentIdsByStrategy,
                           context.Skip, pageSize, cancellationToken)
                       ?? throw new KeyNotFoundException(Localization.Messages.azU() + jobId +
                                                         Localization.Messages.DUP());
            // ToCandidateOrder is bound to context, so each order is mapped against the state and
            // skip set above.
            var orders = page.Items.Select(context.ToCandidateOrder).ToList();
            return Results.Ok(new PortfolioCandidateOrderPageResponse
            {
                JobId = jobId,
                CandidateId = candidateId,
                InstrumentKey = context.State.InstrumentKey,
                TotalCount = page.TotalCount,
                Skip = context.Skip,
                Take = pageSize,
                Orders = orders
            });
        }
        catch (KeyNotFoundException ex)
        {
            return Results.NotFound(new ErrorResponse { Error = ex.Message });
        }
        catch (ArgumentException ex)
        {
            // ArgumentException maps to 400 and InvalidDataException to 409. Any other exception
            // type is not caught here.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
        catch (InvalidDataException ex)
        {
            return Results.Conflict(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> DownloadCandidateSummaryAsync(PortfolioOptimizationService service,
                                                                     string jobId,
                                                                     CancellationToken cancellationToken)
    {
        // The using declaration disposes the reader when the method returns.
        using var reader = await service.OpenCandidateSummaryReaderAsync(jobId, cancellationToken);
        if (reader == null)
            return Results.NotFound(new ErrorResponse
            {
                Error = Localization.Messages.azU() + jobId + Localization.Messages.DUP()
            });

        var stream = await CandidateSummaryFiles.OpenExportAsync(reader, cancellationToken);
        // The download file name is built around jobId, so each job gets its own name.
        return Results.File(stream, Localization.Messages.DtL(),
            Localization.Messages.eeG() + jobId + Localization.Messages.tx());
    }

    private static async Task<IResult> GetSensitivityPointsAsync(PortfolioOptimizationService service, string jobId,
                                                                 CancellationToken cancellationToken)
    {
        var context = new SensitivityContext();
        using var reader = await service.OpenCandidateSummaryReaderAsync(jobId, cancellationToken);
        if (reader == null)
            return Results.NotFound(new ErrorResponse
            {
                Error = Localization.Messages.azU() + jobId + Localization.Messages.DUP()
            });

        // The candidates are materialized because they are read at least twice: once for the count
        // and once for the tags.
        context.Candidates = reader.ReadCandidates(30, cancellationToken).ToList();
        // No candidates yields 200 with an empty array rather than 404.
        if (context.Candidates.Count == 0)
            return Results.Ok(Array.Empty<StrategySensitivityPointResponse>());

        // Tags from all candidates are merged and deduplicated ordinally, then ordered. For
        // example, tags {a,b} and {b,c} give three keys.
        var keys = context.Candidates
            .SelectMany(SelectCandidateResultTags)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(SelectPortfolioLabel, StringComparer.Ordinal)
            .ToList();
        // Each key yields one point. Select is lazy, so the points are built when the response is
        // written.
        return Results.Ok(keys.Select(context.ToSensitivityPoint));
    }
}
