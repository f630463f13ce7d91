/*
 * Turns stored backtest, walk-forward and batch results into research responses. Report and Side
 * copy fields from a stored result. LoadBuyHoldAsync builds a buy-and-hold side from stored bars
 * through a page fetcher the caller supplies. Compare pairs two sides with their relative gaps,
 * and ComparisonCsv writes that pairing out as text. WalkForward and BatchAnalysis summarise the
 * other two kinds of result.
 */
using System.Globalization;
using System.Text;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The research answers that ResearchParityEndpoints calls: a stored
/// backtest's report and comparison side, buy-and-hold over its bars, the comparison and its CSV,
/// the walk-forward analysis and the batch summary.
/// </summary>
public static partial class ResearchParityService
{
    public static ResearchReportResponse Report(BacktestResultResponse result, BacktestTradeStatsResponse stats) =>
        new(1, result.Id, result.Algorithm, result.PortfolioReportingCurrency, result.BacktestStartDate, result.BacktestEndDate, Side(result), stats);

    public static ResearchComparisonSide Side(BacktestResultResponse result) =>
        new(result.Id, result.StartingEquity, result.FinalEquity, result.TotalReturnPct, result.MaxDrawdownPct, result.TotalTrades);

    /// <summary>
    /// Buy-and-hold of the primary instrument from its first stored bar at or after the backtest's
    /// start to its last at or before the end, on the backtest's starting equity.
    /// </summary>
    public static async Task<ResearchComparisonSide> LoadBuyHoldAsync(BacktestResultResponse result, Func<BacktestInstrumentRequest, int, Task<PersistedBarPage>> fetchPage)
    {
        // The primary instrument is preferred. If the primary id matches no instrument, the first
        // instrument is used, and a result with no instruments fails with InvalidDataException.
        var instrument = result.Instruments.FirstOrDefault(item => item.Id == result.PrimaryInstrumentId) ?? result.Instruments.FirstOrDefault()
            ?? throw new InvalidDataException("Backtest " + result.Id + " holds no instrument.");
        var first = await FindBoundaryBarAsync(fetchPage, instrument, true, bar => bar.Timestamp >= result.BacktestStartDate).ConfigureAwait(false);
        var last = await FindBoundaryBarAsync(fetchPage, instrument, false, bar => bar.Timestamp <= result.BacktestEndDate).ConfigureAwait(false);
        // A zero or negative first close would divide by zero or flip the sign, and a last bar
        // earlier than the first leaves no span to measure; both cases are reported as missing
        // bars.
        if (first is null || last is null || first.Close <= 0 || last.Timestamp < first.Timestamp)
            throw new KeyNotFoundException("Backtest " + result.Id + " has no stored bars in its period.");
        // Example: a starting equity of 10000 with a first close of 50 and a last close of 60
        // gives a final equity of 12000 and a return of 20%. No drawdown is computed, and the side
        // counts as one trade.
        var finalEquity = result.StartingEquity * last.Close / first.Close;
        return new ResearchComparisonSide("buy-and-hold", result.StartingEquity, finalEquity, (last.Close / first.Close - 1m) * 100m, null, 1);
    }

    /// <summary>
    /// Both gaps are computed in double, with the candidate measured against the optimization side.
    /// </summary>
    public static ResearchComparisonResponse Compare(ResearchComparisonSide optimization, ResearchComparisonSide candidate, string reportingCurrency) =>
        new(reportingCurrency, optimization, candidate,
            RelativeGapPct((double)candidate.TotalReturnPct, (double)optimization.TotalReturnPct),
            RelativeGapPct((double)candidate.FinalEquity, (double)optimization.FinalEquity));

    public static string ComparisonCsv(ResearchComparisonResponse comparison)
    {
        var csv = new StringBuilder("metric,optimization,candidate\n");
        // Values are formatted with the invariant culture, so a decimal prints as 12000.50 in any
        // locale, and a null value prints as an empty field.
        void Row(string metric, object? optimization, object? candidate) =>
            csv.Append(CultureInfo.InvariantCulture, $"{metric},{optimization},{candidate}\n");
        Row("startingEquity", comparison.Optimization.StartingEquity, comparison.Candidate.StartingEquity);
        Row("finalEquity", comparison.Optimization.FinalEquity, comparison.Candidate.FinalEquity);
        Row("totalReturnPct", comparison.Optimization.TotalReturnPct, comparison.Candidate.TotalReturnPct);
        Row("maxDrawdownPct", comparison.Optimization.MaxDrawdownPct, comparison.Candidate.MaxDrawdownPct);
        Row("totalTrades", comparison.Optimization.TotalTrades, comparison.Candidate.TotalTrades);
        // The gap rows leave the candidate column empty, so every line keeps three columns.
        csv.Append(CultureInfo.InvariantCulture, $"returnGapPct,{comparison.ReturnGapPct},\nfinalEquityGapPct,{comparison.FinalEquityGapPct},\n");
        return csv.ToString();
    }

    /// <summary>
    /// The windows' in- and out-of-sample returns; a window's metrics count as Sharpe ratios only
    /// when the walk-forward targeted the Sharpe ratio.
    /// </summary>
    public static WalkForwardAnalysisResponse WalkForward(WalkForwardResultResponse response, string source)
    {
        // For any other target the two metric columns are null, because the window metric is then
        // not a Sharpe ratio.
        var sharpe = response.TargetMetric == OptimizationTarget.SharpeRatio;
        // The return columns come from the in-sample and validation summaries, cast from decimal
        // to double, and are null when a summary is missing.
        return new WalkForwardAnalysisResponse(response.Id, source, response.Windows.Select(window => new WalkForwardAnalysisWindow(
            window.WindowNumber,
            sharpe ? window.InSampleMetric : null,
            sharpe ? window.OutOfSampleMetric : null,
            null,
            null,
            (double?)window.InSampleSummary?.TotalReturnPct,
            (double?)window.ValidationSummary?.TotalReturnPct)).ToList());
    }

    public static ResearchBatchAnalysisResponse BatchAnalysis(IReadOnlyList<BatchBacktestItemStatus> entries)
    {
        // The average covers only entries that report a return, whatever their status. For
        // example, returns of 4 and -2 plus one entry without stats average to 1; when no entry
        // reports a return, the average is null.
        var returns = entries.Where(entry => entry.Stats?.ReturnPct is not null).Select(entry => entry.Stats!.ReturnPct!.Value).ToList();
        return new ResearchBatchAnalysisResponse(
            entries.Count,
            entries.Count(entry => entry.Status == BacktestJobStatus.Completed),
            entries.Count(entry => entry.Status == BacktestJobStatus.Failed),
            returns.Count == 0 ? null : returns.Average(),
            SortResultsForBatchAnalysis(entries, new ResearchBatchAnalysisRequest { SortColumn = "return" }));
    }
}
