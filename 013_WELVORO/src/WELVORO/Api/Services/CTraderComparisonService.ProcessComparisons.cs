/*
 * Recovers comparison jobs that were left queued or running by marking each one failed and handing
 * a rebuilt status to WriteFileArtifacts. It also renders a status as a Markdown table, picks the
 * single completed result row for a backtest lookup, and names the trade fields on which two
 * trades differ. Recovery runs one job directory at a time and holds a cross-process lock on that
 * directory for the whole rewrite.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Concurrency;
using WELVORO.Platform.Contracts;

namespace WELVORO.Api.Services;

public sealed partial class CTraderComparisonService : IDisposable, IAsyncDisposable
{
    private void ProcessComparisons()
        {
            // ToArray takes a snapshot of the matching jobs before any of them is rewritten, so
            // the loop never enumerates statuses that are being changed.
            foreach (var job in LoadComparisonStatuses().Where(j => j.Status is "queued" or "running").ToArray())
            {
                var taskDir = ComparisonPath(job.Id);
                // A null lock means the directory lock was not obtained within 10 seconds, so the
                // job is left alone. The using declaration releases the lock at the end of each
                // iteration.
                using var taskLock = CrossProcessFileLock.TryAcquire(taskDir, TimeSpan.FromSeconds(10));
                if (taskLock is null)
                {
                    logger.LogInformation("Skipping recovery for comparison job {JobId}; it is running in another worker", job.Id);
                    continue;
                }
                try
                {
                    var requestPath = Path.Combine(taskDir, "request.json");
                    if (!File.Exists(requestPath)) throw new InvalidDataException($"Comparison job {job.Id} cannot be recovered: request.json is missing.");
                    var request = WelvoroJsonSerializer.Deserialize<CTraderComparisonRequest>(File.ReadAllText(requestPath), jsonOptions);
                    // Deserialization can return null without throwing, so a null request is
                    // treated the same as a missing file.
                    if (request is null) throw new InvalidDataException($"Comparison job {job.Id} cannot be recovered: request.json is empty.");
                    var completedAt = DateTime.UtcNow;
                    var summaryPath = Path.Combine(taskDir, "summary.json");
                    var markdownPath = Path.Combine(taskDir, "summary.md");
                    // Distinct with ordinal comparison keeps each path once; if the job already
                    // lists summary.json, the list still holds it only once.
                    var artifactPaths = job.ArtifactPaths.Append(summaryPath).Append(markdownPath).Distinct(StringComparer.Ordinal).ToList();
                    // Progress counts and existing results carry over unchanged, so the failed
                    // status still shows how far the job got; only Status, CompletedAt, Error and
                    // the paths are replaced.
                    var failedTask = new CTraderComparisonStatusResponse { Id = job.Id, Status = FailedStatus, StartedAt = job.StartedAt, CompletedAt = completedAt, TotalCandidates = job.TotalCandidates, CompletedCandidates = job.CompletedCandidates, ProgressPercent = job.ProgressPercent, Error = ServerRestartMessage, SummaryPath = summaryPath, MarkdownPath = markdownPath, Results = job.Results, ArtifactPaths = artifactPaths };
                    WriteFileArtifacts(request, failedTask, taskDir, summaryPath, markdownPath);
                    logger.LogWarning("Marked interrupted comparison job {JobId} as {Status} during API recovery", job.Id, FailedStatus);
                }
                catch (Exception ex)
                {
                    // Every failure is wrapped with the job id and rethrown, including the missing
                    // and null request cases above. This ends the loop, so jobs later in the
                    // snapshot are not recovered in this call.
                    throw new InvalidDataException($"Comparison job {job.Id} cannot be recovered safely.", ex);
                }
            }
        }

    /// <summary>
    /// Writes a heading, the status and a 15-column table with one row per result. Money values use
    /// two decimals, so 12.345 shows as 12.35, and text fields pass through Markdown before they go
    /// into a cell.
    /// </summary>
    private static string FormatReport(CTraderComparisonStatusResponse response)
    {
        var markdown = new StringBuilder();
        markdown.AppendLine($"# cTrader Comparison {response.Id}");
        markdown.AppendLine();
        markdown.AppendLine($"Status: {response.Status}");
        markdown.AppendLine();
        markdown.AppendLine("| Algorithm | WELVORO Net Profit | cTrader Net Profit | Difference | WELVORO Swaps | cTrader Swaps | Swap Difference | WELVORO Trades | cTrader Trades | Trade Sequence Matches | First Mismatch | Data Type | Spread | Classification | Error |");
        markdown.AppendLine("| --- | ---: | ---: | ---: | ---: | ---: | ---: | ---: | ---: | --- | --- | --- | ---: | --- | --- |");
        foreach (var result in response.Results)
        {
            // A null TradeSequenceMatches is treated as not matching and shows "No"; the first
            // mismatch text has its own column.
            markdown.AppendLine($"| {result.Algorithm} | {result.WelvoroNetProfit:0.00} | {result.CTraderNetProfit:0.00} | {result.NetProfitDiff:0.00} | {result.WelvoroSwaps:0.00} | {result.CTraderSwaps:0.00} | {result.SwapDiff:0.00} | {result.WelvoroTrades} | {result.CTraderTrades} | {(result.TradeSequenceMatches == true ? "Yes" : "No")} | {Markdown(result.FirstTradeMismatch)} | {Markdown(result.CTraderDataType)} | {result.CTraderSpread:0.00} | {result.DivergenceClassification} | {Markdown(result.Error)} |");
        }
        return markdown.ToString();
    }

    private static CTraderComparisonResultRow FindResultRow(CTraderComparisonStatusResponse response, string backtestId)
    {
        // Only rows whose Status is Completed count toward the lookup.
        var results = response.Results.Where(static result => result.Status == Completed).ToList();
        // Exactly one completed row is required, so two completed rows give a 400 even when one of
        // them matches the id.
        if (results.Count != 1)
        {
            throw new CTraderComparisonTradesException(StatusCodes.Status400BadRequest, ChecksumMismatch, $"Comparison {response.Id} must contain exactly one completed result, but {results.Count} were found.");
        }
        if (string.IsNullOrWhiteSpace(backtestId))
        {
            return results[0];
        }
        // With only one candidate, this lookup checks whether that row's BacktestId, TaskId or
        // SubmittedCaseId equals the id, ignoring case. If none of the three match, the caller
        // gets a 404.
        var result = results.FirstOrDefault(row =>
            string.Equals(row.BacktestId, backtestId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(row.TaskId, backtestId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(row.SubmittedCaseId, backtestId, StringComparison.OrdinalIgnoreCase));
        return result ?? throw new CTraderComparisonTradesException(StatusCodes.Status404NotFound, ComparisonTradesUnavailable, $"Comparison {response.Id} does not contain backtest {backtestId}.");
    }

    private static List<string> FindTradeDifferences(TradeRecord welvoroTrade, TradeRecord cTraderTrade)
    {
        // The capacity of 5 equals the number of field checks below, and entry time is not among
        // them.
        var mismatches = new List<string>(5);
        // Fields are compared with exact equality and named in a fixed order. For example, two
        // trades that differ only in entry and exit price give ["entryPrice","exitPrice"]. An
        // empty list means the trades agree on all five fields.
        if (welvoroTrade.ExitTimeUtc != cTraderTrade.ExitTimeUtc) mismatches.Add("exitTimeUtc");
        if (welvoroTrade.EntryPrice != cTraderTrade.EntryPrice) mismatches.Add("entryPrice");
        if (welvoroTrade.ExitPrice != cTraderTrade.ExitPrice) mismatches.Add("exitPrice");
        if (welvoroTrade.Quantity != cTraderTrade.Quantity) mismatches.Add("quantity");
        if (welvoroTrade.GrossProfit != cTraderTrade.GrossProfit) mismatches.Add("grossProfit");
        return mismatches;
    }

    internal sealed partial record BacktestReport(
        string Symbol,
        string Timeframe,
        string StrategyName,
        decimal InitialBalance,
        decimal FinalBalance,
        decimal NetProfit,
        decimal MaxDrawdown,
        int TradeCount,
        decimal WinRate,
        IReadOnlyList<TradeRecord> Trades,
        string Direction,
        string Account,
        string Currency,
        decimal? Commission,
        decimal? Swap,
        DateTime? StartedAt,
        DateTime? CompletedAt,
        string Comment,
        int? Generation,
        string Source,
        decimal? Spread,
        string ErrorMessage,
        IReadOnlyDictionary<string, string> Parameters,
        string Label,
        CommissionSettings Statistics,
        ComparisonKey PrimarySession,
        IReadOnlyList<ComparisonKey> Sessions,
        string Description,
        string Tag);
}
