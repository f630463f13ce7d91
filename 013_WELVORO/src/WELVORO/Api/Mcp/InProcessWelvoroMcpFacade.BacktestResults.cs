/*
 * Serves completed backtest output to callers of the facade: the broker order and deal history of
 * a run, and its stored result. Both methods first check artifact access for the run id, then
 * consult the in-memory job store. A completed job that holds a result is saved through
 * persistence before anything is read, so the read sees it, while an unfinished job is rejected.
 * Broker history first asks the worker that ran a remote backtest and falls back to persisted
 * orders and trades when no worker client or reply is available. A run that cannot be found raises
 * KeyNotFoundException.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using App.Conversion;
using Validation;

namespace WELVORO.Api.Mcp;

public sealed partial class InProcessWelvoroMcpFacade : IWelvoroMcpFacade
{
    /// <summary>
    /// The limit is clamped before any lookup, so 0 becomes 1 and 5000 becomes 2000 for both the
    /// remote request and the persisted queries.
    /// </summary>
    private async Task<BrokerHistoryResponse> ResolveRemoteBacktestBrokerHistoryAsync(
        string runId,
        int limit,
        DateTime? fromUtc,
        DateTime? toUtc)
    {
        var clampedLimit = Math.Clamp(limit, 1, 2000);
        await _audit.EnsureBacktestArtifactAccessAsync(runId).ConfigureAwait(false);

        var job = _backtestJobStore.GetJob(runId);
        var remoteJobInfo = _remoteJobTracker.GetJobInfo(runId);

        // Only tracked jobs whose type is "backtest", ignoring case, take the remote path; a null
        // client or a null reply falls through to the local path below.
        if (remoteJobInfo is not null
            && string.Equals(remoteJobInfo.JobType, "backtest", StringComparison.OrdinalIgnoreCase))
        {
            // The client is disposed when this block exits, including after the early return.
            using var workerClient = _remoteWorkerPool.CreateClientForSafetyOrCleanup(remoteJobInfo.WorkerName, true);
            if (workerClient is not null)
            {
                var remoteHistory = await workerClient.GetBacktestBrokerHistoryAsync(
                        remoteJobInfo.RemoteJobId,
                        fromUtc,
                        toUtc,
                        clampedLimit,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                if (remoteHistory is not null)
                {
                    BrokerHistoryBuilder.ApplyBacktestContext(
                        remoteHistory,
                        "backtest",
                        remoteJobInfo.RemoteJobId,
                        job?.Request.Instruments,
                        job?.Request.ExecutionAccounts,
                        default(BacktestWindow?),
                        null,
                        null);
                    // ScopeId carries the local run id, while the context applied above was
                    // stamped with the remote job id.
                    return new BrokerHistoryResponse
                    {
                        Scope = "backtest",
                        ScopeId = runId,
                        Symbol = remoteHistory.Symbol,
                        AccountId = remoteHistory.AccountId,
                        AccountCode = remoteHistory.AccountCode,
                        FromUtc = remoteHistory.FromUtc,
                        ToUtc = remoteHistory.ToUtc,
                        Limit = remoteHistory.Limit,
                        OrdersTruncated = remoteHistory.OrdersTruncated,
                        DealsTruncated = remoteHistory.DealsTruncated,
                        FetchIssue = remoteHistory.FetchIssue,
                        Orders = remoteHistory.Orders,
                        Deals = remoteHistory.Deals,
                        Adjustments = remoteHistory.Adjustments,
                    };
                }
            }
        }

        // A job known to the store must have completed, and its result, if any, is saved first so
        // LoadHistoryAsync reads current data; runs absent from the store go straight to
        // persistence.
        if (job is not null)
        {
            if (job.Status != BacktestJobStatus.Completed)
            {
                throw new InvalidOperationException("Backtest run has not completed.");
            }

            if (job.Result is not null)
            {
                await _backtestPersistence.SaveResultsAsync(runId, job).ConfigureAwait(false);
            }
        }

        var history = await _backtestPersistence.LoadHistoryAsync(runId).ConfigureAwait(false);
        if (history is null)
        {
            throw new KeyNotFoundException($"Backtest run '{runId}' not found.");
        }

        // Missing request bounds default to the backtest's start and end dates; these resolved
        // times only limit the order and trade queries, while the builder receives the raw fromUtc
        // and toUtc.
        var fromTime = BrokerHistoryBuilder.ResolveFromUtc(fromUtc, history.BacktestStartDate);
        var toTime = BrokerHistoryBuilder.ResolveToUtc(toUtc, history.BacktestEndDate);
        var orders = await _backtestPersistence.LoadOrdersForHistoryAsync(runId, fromTime, toTime, clampedLimit)
            .ConfigureAwait(false);
        var trades = await _backtestPersistence.LoadTradesForHistoryAsync(runId, fromTime, toTime, clampedLimit)
            .ConfigureAwait(false);

        // Single throws unless exactly one instrument matches the history symbol ignoring case,
        // and the matched instrument's own casing is what gets passed on.
        return BrokerHistoryBuilder.BuildHistoryFromBacktest(
            history.Id,
            history.Instruments
                .Single(instrument => string.Equals(instrument.Symbol, history.Symbol, StringComparison.OrdinalIgnoreCase))
                .Symbol,
            history.BacktestStartDate,
            history.BacktestEndDate,
            fromUtc,
            toUtc,
            clampedLimit,
            history.Instruments,
            history.ExecutionAccounts,
            orders,
            trades);
    }

    public async Task<BacktestResultResponse> GetBacktestResultAsync(string runId)
    {
        await _audit.EnsureBacktestArtifactAccessAsync(runId).ConfigureAwait(false);

        var job = _backtestJobStore.GetJob(runId);
        if (job is not null)
        {
            if (job.Status != BacktestJobStatus.Completed)
            {
                throw new InvalidOperationException($"Backtest run '{runId}' has not completed.");
            }

            if (job.Result is not null)
            {
                await _backtestPersistence.SaveResultsAsync(runId, job).ConfigureAwait(false);
            }
        }

        // The null-coalescing throw turns a missing stored result into KeyNotFoundException.
        return await _backtestPersistence.LoadResultAsync(runId).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Backtest run '{runId}' not found.");
    }
}
