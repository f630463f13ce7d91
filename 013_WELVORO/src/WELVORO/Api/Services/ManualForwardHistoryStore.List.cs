/*
 * Builds the replay history list by walking each folder under the root. It skips folders whose
 * name is not a valid id or is marked deleted. Each summary comes from the folder's summary file
 * when there is one, or else is computed from the full record. Results come back in directory
 * order; ListHistoryAsync in the test service sorts them newest first.
 */
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class ManualForwardHistoryStore
{
    /// <summary>
    /// One summary a stored replay: its summary file where there is one, else one read from its
    /// record. Unreadable folders are skipped.
    /// </summary>
    public async Task<IReadOnlyList<ManualForwardHistorySummary>> ListAsync(CancellationToken cancellationToken)
    {
        var summaries = new List<ManualForwardHistorySummary>();
        // A missing root yields an empty list rather than an error.
        if (!Directory.Exists(rootFolder))
            return summaries;
        foreach (var folder in Directory.EnumerateDirectories(rootFolder))
        {
            var id = Path.GetFileName(folder);
            if (!IsValidId(id) || IsDeleted(id))
                continue;
            // An IO, access or JSON failure on one folder is logged and that folder is skipped, so
            // one bad replay does not hide the rest.
            try
            {
                var summaryPath = Path.Combine(folder, SummaryFileName);
                var summary = File.Exists(summaryPath)
                    ? await ReadSummaryAsync(summaryPath, cancellationToken).ConfigureAwait(false)
                    : Summarize(await LoadAsync(id, cancellationToken).ConfigureAwait(false));
                if (summary is not null)
                    summaries.Add(summary);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                logger.LogWarning(error, "manual_forward_history_unreadable {Id}", id);
            }
        }
        return summaries;
    }

    /// <summary>
    /// The symbol is the first instrument of the first strategy that has any. TotalPnl sums the Pnl
    /// of the closed trades in the stored results, and Feed is always empty.
    /// </summary>
    private static ManualForwardHistorySummary? Summarize(ManualForwardHistoryRecord? record) => record is null ? null : new()
    {
        ConfigurationName = record.ConfigurationName,
        ConfigurationId = record.ConfigurationId,
        Status = record.SnapshotResults.Status,
        Symbol = record.Request.Strategies.SelectMany(strategy => strategy.Backtest.Instruments).Select(instrument => instrument.Symbol).FirstOrDefault() ?? string.Empty,
        AccountId = record.SnapshotResults.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture),
        RequestedStartUtc = record.Request.ForwardWindowStartUtc,
        RequestedEndUtc = record.Request.ForwardWindowEndUtc,
        Feed = string.Empty,
        ExecutionAdapter = record.Mode,
        CreatedUtc = record.CreatedUtcParsed,
        StartedUtc = record.StartedUtcParsed,
        CompletedUtc = record.CompletedUtcParsed,
        UpdatedUtc = record.UpdatedUtcParsed,
        TradeCount = record.ClosedTradeCount,
        TotalPnl = record.SnapshotResults.Account.ClosedTrades.Sum(trade => trade.Pnl),
        HasReport = true
    };
}
