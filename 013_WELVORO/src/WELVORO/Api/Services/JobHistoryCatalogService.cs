/*
 * Builds backtest and optimization history lists by joining running jobs held in memory, running
 * jobs reported by the remote tracker, and saved results loaded through the serializers. Each
 * method merges local and remote running entries that share an id, then builds an id set that goes
 * to the serializer when saved items are loaded. The combined list is sorted newest first.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// Merges in-process job lifecycle snapshots with durable result artifacts so history survives API restarts.
/// </summary>
public sealed partial class JobHistoryCatalogService
{
    public const string OwnershipConflictErrorCode = "REMOTE_ARTIFACT_OWNERSHIP_CONFLICT";
    private readonly ResultSerializer _resultSerializer;
    private readonly OptimizationResultSerializer _optimizationResultSerializer;
    private readonly BacktestService _backtestService;
    private readonly OptimizationService _optimizationService;
    private readonly RemoteJobTracker _remoteJobTracker;
    private readonly BacktestHistoryBackfill _historyBackfill;

    // ── Merged history endpoints ──
    public IReadOnlyList<BacktestHistoryEntry> GetBacktestHistory()
    {
        // Only local jobs in Running status are mapped here, so jobs in any other status show up
        // only if the serializer returns them.
        var active = _backtestService.GetAllJobs()
            .Where(j => j.Status == BacktestJobStatus.Running)
            .Select(j => new BacktestHistoryEntry { Id = j.Id, Name = j.Name, Symbol = j.Symbol, DataSource = j.DataSource, From = j.From, To = j.To, Status = j.Status, StartedAt = j.StartedAt, CompletedAt = j.CompletedAt, TradeCount = j.Result?.Trades.Count, PnL = j.Result?.FinancialMetrics.NetProfit, ErrorMessage = j.ErrorMessage }).ToList();

        // All remote backtest jobs are kept, whatever their state, because every one of their ids
        // goes into the key set below, not only the running ones.
        var activeRemote = _remoteJobTracker.GetAllJobs().Where(j => j.Type == "Backtest").ToList();
        var remoteEntries = activeRemote.Where(j => j.State == JobState.Running)
            .Select(MapActiveBacktestHistory);
        // Grouping with ordinal comparison folds a job seen both locally and remotely into one
        // entry through ReconcileBacktestHistory; ids that differ only by letter case stay
        // separate.
        var reconciled = active.Concat(remoteEntries)
            .GroupBy(entry => entry.Id, StringComparer.Ordinal)
            .Select(ReconcileBacktestHistory)
            .ToList();
        var reconciledIdentityKeys = reconciled
            .Select(entry => entry.Id)
            .ToHashSet(StringComparer.Ordinal);

        // A remote job that has finished or failed still has its id added, even though it produced
        // no running entry above.
        reconciledIdentityKeys
            .UnionWith(activeRemote.Select(job => job.JobId));
        // An optimization job with created bests and child jobs adds its child job ids to the
        // backtest exclusion set.
        reconciledIdentityKeys.UnionWith(_optimizationService.GetAllJobs()
            .Where(job => job.CreatedBests is { Count: > 0 } && job.ChildJobIds is { Count: > 0 })
            .SelectMany(job => job.ChildJobIds!));
        // The serializer receives every id gathered above: reconciled running ids, all remote
        // backtest ids and qualifying optimization child ids.
        var historicalBacktests = _resultSerializer.GetSavedResults(reconciledIdentityKeys);

        // Backfill is applied only to saved results, not to running entries; a null StartedAt
        // sorts as DateTime.MinValue, so entries without a start time come last.
        return reconciled
            .Concat(_historyBackfill.Apply(historicalBacktests))
            .OrderByDescending(e => e.StartedAt ?? DateTime.MinValue)
            .ToList();
    }

    public IReadOnlyList<OptimizationHistoryEntry> GetOptimizationHistory()
    {
        var active = _optimizationService.GetAllJobs()
            .Where(j => j.Status == OptimizationJobStatus.Running)
            .Select(j => new OptimizationHistoryEntry { Id = j.Id, Name = j.Name, Symbol = j.Symbol, DataSource = j.DataSource, From = j.From, To = j.To, Status = j.Status, StartedAt = j.StartedAt, CompletedAt = j.CompletedAt, ErrorMessage = j.ErrorMessage, TotalBestSlots = j.TotalBestSlots ?? j.GenerationBestAdvanceSets?.Count, CreatedBestCount = j.CreatedBests?.Count, EvaludatedCandidateCount = j.EvaludatedCandidateCount, TotalCandidateCount = j.TotalCandidateCount }).ToList();

        // As with backtests, remote optimization jobs in every state are kept for the key set.
        var activeRemote = _remoteJobTracker.GetAllJobs().Where(j => j.Type == "Optimization").ToList();
        var remoteEntries = activeRemote.Where(j => j.State == JobState.Running)
            .Select(MapActiveOptimizationHistory);
        var reconciled = active.Concat(remoteEntries)
            .GroupBy(entry => entry.Id, StringComparer.Ordinal)
            .Select(ReconcileOptimizationHistory)
            .ToList();
        var reconciledIdentityKeys = reconciled
            .Select(entry => entry.Id)
            .ToHashSet(StringComparer.Ordinal);

        reconciledIdentityKeys
            .UnionWith(activeRemote.Select(job => job.JobId));
        // Backtest jobs marked as generation winners add their parent optimization id, so that
        // optimization's id also reaches GetSavedOptimizations.
        reconciledIdentityKeys.UnionWith(_backtestService.GetAllJobs()
            .Where(job => job.IsGenerationWinner == true && job.OptimizationJobId is not null)
            .Select(job => job.OptimizationJobId!));
        var historicalOptimizations = _optimizationResultSerializer.GetSavedOptimizations(reconciledIdentityKeys);

        // Unlike the backtest list, saved optimizations are joined as returned, with no backfill
        // step.
        return reconciled
            .Concat(historicalOptimizations)
            .OrderByDescending(e => e.StartedAt ?? DateTime.MinValue)
            .ToList();
    }
}
