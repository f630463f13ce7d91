/*
 * Serves stored portfolio optimization results over HTTP: a result summary, a paged list of its
 * candidates, and, for one candidate, a page of its source trades or of its backtest orders. Each
 * handler checks its paging and range arguments first and returns 400 before any service or
 * serializer call. The summary and candidate list handlers treat a null read as either quarantined
 * (409) or missing (404) by asking the service a second question. The trades and backtest handlers
 * first resolve the candidate, then page through the serializer. Their KeyNotFoundException,
 * ArgumentException and InvalidDataException become 404, 400 and 409.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using WELVORO.CTrader;
using WELVORO.Massive;
using WELVORO.Alpaca;
using WELVORO.Binance;
using WELVORO.Simulation;
using WELVORO.Api.Mcp;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Licensing.Client;
using ModelContextProtocol.AspNetCore.Authentication;
using Serilog;
using Microsoft.AspNetCore.HttpOverrides;

public partial class Program
{
    /// <summary>
    /// Returns 200 with the summary. A null summary does not say why it is null, so the quarantine
    /// check decides between 409 and 404.
    /// </summary>
    private static async Task<IResult> GetPortfolioOptimizationResultSummary(
        string resultId,
        PortfolioOptimizationService service)
    {
        var result = await service.GetResultSummaryAsync(resultId);
        if (result != null)
            return Results.Ok(result);
        // The quarantine lookup runs only after a null read, so a found result needs just one
        // service call.
        return await service.IsPersistenceQuarantinedAsync(resultId)
            ? Results.Conflict(new ErrorResponse { Error = $"Portfolio optimization result {resultId} is quarantined." })
            : Results.NotFound(new ErrorResponse { Error = $"Portfolio optimization result {resultId} was not found." });
    }

    private static async Task<IResult> GetPortfolioOptimizationCandidates(
        string resultId,
        PortfolioOptimizationService service,
        int? skip = null,
        int? take = null)
    {
        // A null skip counts as 0, so only an explicit negative value is rejected.
        if (skip.GetValueOrDefault() < 0)
            return Results.BadRequest(new ErrorResponse { Error = "The skip value must be zero or greater." });
        // Take defaults to 200 when omitted. For example, take=0 or take=501 gives 400, while no
        // take gives a page of up to 200 starting at skip.
        if (take.GetValueOrDefault(200) is < 1 or > 500)
            return Results.BadRequest(new ErrorResponse { Error = "The take value must be between 1 and 500." });
        var page = await service.GetCandidatesPageAsync(resultId, skip.GetValueOrDefault(), take.GetValueOrDefault(200));
        if (page != null)
            return Results.Ok(page);
        return await service.IsPersistenceQuarantinedAsync(resultId)
            ? Results.Conflict(new ErrorResponse { Error = $"Portfolio optimization result {resultId} is quarantined." })
            : Results.NotFound(new ErrorResponse { Error = $"Portfolio optimization result {resultId} was not found." });
    }

    private static async Task<IResult> GetPortfolioOptimizationCandidateTrades(
        string resultId,
        string candidateId,
        string strategy,
        PortfolioOptimizationService optimizationService,
        PortfolioOptimizationResultSerializer serializer,
        CancellationToken cancellationToken,
        int? skip = null,
        int? take = null,
        DateTime? from = null,
        DateTime? to = null)
    {
        // Skip and take stay nullable here. Lifted comparisons with null are false, so omitted
        // values pass and later default to 0 and 250. The upper bound of 5000 is ten times the
        // candidate list's limit.
        if (skip < 0) return Results.BadRequest(new ErrorResponse { Error = "The skip value must be zero or greater." });
        if (take is < 1 or > 5000) return Results.BadRequest(new ErrorResponse { Error = "The take value must be between 1 and 5000." });
        // The time filter is all or nothing: supplying only one of from and to is rejected.
        if (from.HasValue != to.HasValue) return Results.BadRequest(new ErrorResponse { Error = "Both from and to must be supplied together." });
        // Both bounds must have DateTimeKind.Utc. The to! operator holds because the check above
        // guarantees that to has a value whenever from does.
        if (from.HasValue && (from.Value.Kind != DateTimeKind.Utc || to!.Value.Kind != DateTimeKind.Utc))
            return Results.BadRequest(new ErrorResponse { Error = "from and to must be UTC ISO-8601 timestamps because the available ranges are UTC epoch milliseconds." });
        // An inverted range is rejected. When both bounds are null, the lifted comparison is false
        // and the request passes.
        if (from > to) return Results.BadRequest(new ErrorResponse { Error = "Both from and to must be supplied together." });
        try
        {
            // The strategy argument narrows the lookup to one selected instance. The result
            // supplies the InstrumentIdsByStrategy map and the InstrumentKey used below.
            var candidate = await LoadSelectedInstanceAsync(resultId, candidateId, strategy, optimizationService, serializer, cancellationToken);
            // A null page is turned into KeyNotFoundException so that it reaches the same 404
            // branch as a failed candidate lookup.
            var page = await serializer.LoadSourceTradesPageAsync(
                resultId, candidate.InstrumentIdsByStrategy, skip ?? 0, take ?? 250, from, to, cancellationToken)
                ?? throw new KeyNotFoundException($"Portfolio optimization result {resultId} was not found.");
            return Results.Ok(new PortfolioCandidateTradePageResponse
            {
                JobId = resultId,
                CandidateId = candidateId,
                InstrumentKey = candidate.InstrumentKey,
                TotalCount = page.TotalCount,
                Skip = skip ?? 0,
                Take = take ?? 250,
                Trades = page.Items.Select((item, index) => new PortfolioCandidateTradeDto
                {
                    Index = (skip ?? 0) + index,
                    StrategyInstance = item.SourceId,
                    StrategyInstanceId = item.Entry.StrategyInstanceId,
                    StrategyType = item.Entry.StrategyInstance == null ? null : TradeStatisticsService.NormalizeStrategyType(item.Entry.StrategyInstance.StrategyType),
                    Side = item.Entry.Side,
                    EntryTime = item.Entry.EntryTime,
                    ExitTime = item.Entry.ExitTime,
                    DurationMilliseconds = item.Entry.DurationMs,
                    NetReturn = item.Entry.NetReturn,
                    NetPnL = item.Entry.NetPnl,
                    AccountEquityAfter = item.Entry.AccountEquityAfter,
                    Volume = item.Entry.Volume,
                    EntryPrice = item.Entry.EntryPrice,
                    ExitPrice = item.Entry.ExitPrice,
                    Duration = item.Entry.Duration,
                    EntryReason = item.Entry.EntryReason,
                    ExitReason = item.Entry.ExitReason
                }).ToList()
            });
        }
        catch (KeyNotFoundException ex) { return Results.NotFound(new ErrorResponse { Error = ex.Message }); }
        catch (ArgumentException ex) { return Results.BadRequest(new ErrorResponse { Error = ex.Message }); }
        catch (InvalidDataException ex) { return Results.Conflict(new ErrorResponse { Error = ex.Message }); }
    }

    /// <summary>
    /// Pages the candidate's stored orders for one scope. It uses the same skip and take rules and
    /// defaults as the trades handler, but it has no time range and no strategy filter.
    /// </summary>
    private static async Task<IResult> GetPortfolioOptimizationCandidateBacktest(
        string resultId,
        string candidateId,
        PortfolioOptimizationService optimizationService,
        PortfolioOptimizationResultSerializer serializer,
        string scope,
        CancellationToken cancellationToken,
        int? skip = null,
        int? take = null)
    {
        if (skip < 0) return Results.BadRequest(new ErrorResponse { Error = "The skip value must be zero or greater." });
        if (take is < 1 or > 5000) return Results.BadRequest(new ErrorResponse { Error = "The take value must be between 1 and 5000." });
        try
        {
            var candidate = await LoadCandidateSummaryAsync(resultId, candidateId, optimizationService, serializer, cancellationToken);
            var page = await serializer.LoadSourceOrdersPageAsync(
                resultId, candidate.InstrumentIdsByStrategy, scope, skip ?? 0, take ?? 250, cancellationToken);
            return Results.Ok(new PortfolioCandidateBacktestPageResponse
            {
                JobId = resultId,
                CandidateId = candidateId,
                InstrumentKey = candidate.InstrumentKey,
                Scope = WELVORO.Api.Simulation.BacktestResultSerializer.NormalizeScope(scope),
                TotalCount = page.TotalCount,
                Skip = skip ?? 0,
                Take = take ?? 250,
                Orders = page.Items.Select(item => item.Entry).ToList()
            });
        }
        catch (KeyNotFoundException ex) { return Results.NotFound(new ErrorResponse { Error = ex.Message }); }
        catch (ArgumentException ex) { return Results.BadRequest(new ErrorResponse { Error = ex.Message }); }
        catch (InvalidDataException ex) { return Results.Conflict(new ErrorResponse { Error = ex.Message }); }
    }
}
