/*
 * Validates stored batch history entries and runs the service's shutdown. Under syncRoot, shutdown
 * takes a snapshot of the jobs and starts the background completion task. Outside the lock, it
 * cancels the shared token source and each job. It then opens a gate whose task was handed to that
 * background task. An owner-thread marker lets a shutdown call made again from the cancelling
 * thread return at once instead of waiting on itself. The progress-broadcast and worker-wait
 * helpers absorb failures: a failed broadcast is logged as a warning, and worker exceptions are
 * discarded.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Models;
using App.Conversion;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class BatchOptimizationService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Throws InvalidDataException at the first rule an entry breaks, so checks that come later may
    /// assume that the earlier ones passed.
    /// </summary>
    private static void ValidateHistoryEntry(BatchOptimizationHistoryEntry entry, string expectedBatchId)
    {
        ArgumentNullException.ThrowIfNull(entry, Resources.ProviderCatalog.ju());

        if (entry.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"{Resources.ProviderCatalog.hp()}{expectedBatchId}{Resources.ProviderCatalog.jV()}{entry.SchemaVersion}{Resources.ProviderCatalog.Bc()}");
        }

        if (!string.Equals(entry.BatchId, expectedBatchId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"{Resources.ProviderCatalog.jv()}{entry.BatchId}{Resources.ProviderCatalog.gz()}{expectedBatchId}{Resources.ProviderCatalog.CL()}");
        }

        NameValidation.ValidateName(entry.BatchId, Resources.ProviderCatalog.HA());

        if (!Enum.TryParse<BatchOptimizationStatus>(
            entry.Status,
            ignoreCase: false,
            out var status))
        {
            throw new InvalidDataException(
                $"{Resources.ProviderCatalog.hp()}{entry.BatchId}{Resources.ProviderCatalog.Ha()}{entry.Status}{Resources.ProviderCatalog.CL()}");
        }

        if (entry.StartedAt.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.hp() +
                entry.BatchId +
                Resources.ProviderCatalog.HB());
        }

        if (entry.CompletedAt.HasValue &&
            entry.CompletedAt.Value.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.hp() +
                entry.BatchId +
                Resources.ProviderCatalog.Hb());
        }

        // When CompletedAt is null, the lifted comparison is false, so entries that are still
        // running pass this check.
        if (entry.CompletedAt < entry.StartedAt)
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.hp() +
                entry.BatchId +
                Resources.ProviderCatalog.HC());
        }

        // Successful plus failed may be fewer than completed, but not more. For example, 5
        // completed with 3 successful and 1 failed passes; 3 successful and 3 failed does not.
        if (entry.TotalOptimizations < 1 ||
            entry.CompletedOptimizations < 0 ||
            entry.CompletedOptimizations > entry.TotalOptimizations ||
            entry.SuccessfulOptimizations < 0 ||
            entry.SuccessfulOptimizations > entry.CompletedOptimizations ||
            entry.FailedOptimizations < 0 ||
            entry.FailedOptimizations > entry.CompletedOptimizations ||
            entry.SuccessfulOptimizations + entry.FailedOptimizations > entry.CompletedOptimizations ||
            !double.IsFinite(entry.ProgressPercent) ||
            entry.ProgressPercent is < 0d or > 100d)
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.hp() +
                entry.BatchId +
                Resources.ProviderCatalog.Hc());
        }

        // Progress must match the counts. For example, 3 of 4 completed gives 75, and a stored
        // 75.0000001 is rejected because the tolerance is 1e-9.
        var expectedProgressPercent = entry.CompletedOptimizations * 100d /
                                      entry.TotalOptimizations;
        if (Math.Abs(entry.ProgressPercent - expectedProgressPercent) > 1e-9)
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.hp() +
                entry.BatchId +
                Resources.ProviderCatalog.jW());
        }

        var isTerminal = status is
            BatchOptimizationStatus.Completed or
            BatchOptimizationStatus.PartiallyCompleted or
            BatchOptimizationStatus.Failed or
            BatchOptimizationStatus.Cancelled;

        // A terminal status requires a completion time, and a status that is not terminal forbids
        // one.
        if (isTerminal != entry.CompletedAt.HasValue)
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.hp() +
                entry.BatchId +
                Resources.ProviderCatalog.jw());
        }

        if (status == BatchOptimizationStatus.Completed &&
            (entry.CompletedOptimizations != entry.TotalOptimizations ||
             entry.SuccessfulOptimizations != entry.TotalOptimizations))
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.jX() +
                entry.BatchId +
                Resources.ProviderCatalog.HE());
        }

        // All optimizations must be done, with the successful count strictly between zero and the
        // total. For example, a total of 5 passes with 2 successful, but fails with 0 or 5.
        if (status == BatchOptimizationStatus.PartiallyCompleted &&
            (entry.CompletedOptimizations != entry.TotalOptimizations ||
             entry.SuccessfulOptimizations == 0 ||
             entry.SuccessfulOptimizations == entry.TotalOptimizations))
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.jx() +
                entry.BatchId +
                Resources.ProviderCatalog.HF());
        }

        if (status == BatchOptimizationStatus.Failed &&
            string.IsNullOrWhiteSpace(entry.Error))
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.jY() +
                entry.BatchId +
                Resources.ProviderCatalog.jy());
        }
    }

    private Task ShutdownAsync()
    {
        BatchOptimizationJob[] snapshot;
        TaskCompletionSource gate;
        Task shutdown;

        lock (syncRoot)
        {
            if (backgroundTask is not null)
            {
                // A second call from the thread that is still cancelling must not await
                // backgroundTask, because that task receives the gate, which is only released
                // after this thread finishes.
                return ownerThreadId == Environment.CurrentManagedThreadId
                    ? Task.CompletedTask
                    : backgroundTask;
            }

            Volatile.Write(ref completedCount, 1);
            snapshot = jobs.Values.ToArray();

            if (activeJobCount == 0)
            {
                // TrySetResult tolerates a completion that has already been set, so calling
                // shutdown again cannot throw here.
                disposalCompletion.TrySetResult();
            }

            ownerThreadId = Environment.CurrentManagedThreadId;

            // RunContinuationsAsynchronously keeps SetResult from running waiting continuations
            // inline on the thread that releases the gate.
            gate = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);

            shutdown = backgroundTask = CompleteShutdownAsync(gate.Task);
        }

        try
        {
            try
            {
                // Cancel throws an AggregateException when registered callbacks throw. Those
                // failures are collected so that the remaining jobs are still cancelled.
                cancellationSource.Cancel();
            }
            catch (AggregateException exception)
            {
                lock (syncRoot)
                {
                    errors.AddRange(exception.Flatten().InnerExceptions);
                }
            }

            // The snapshot was taken under the lock, so job.Cancel runs without holding syncRoot.
            foreach (var job in snapshot)
            {
                job.Cancel();
            }
        }
        finally
        {
            lock (syncRoot)
            {
                // Clearing the owner before releasing the gate means later calls from this thread
                // get backgroundTask rather than a completed task.
                ownerThreadId = 0;
            }

            gate.SetResult();
        }

        return shutdown;
    }

    private async Task BroadcastJobProgressAsync(int jobCount, BatchOptimizationJob job)
    {
        if (webSocketHandler is null)
        {
            return;
        }

        try
        {
            // The percentage is based on the jobCount argument, not on the job's own total. For
            // example, 3 completed with a jobCount of 4 gives 75, and a jobCount of 0 reports 0
            // instead of dividing by zero.
            var percent = jobCount > 0
                ? (double)job.CompletedOptimizations / jobCount * 100d
                : 0d;

            await webSocketHandler.BroadcastBatchProgressAsync(
                job.BatchId,
                job.CompletedOptimizations,
                jobCount,
                percent);
        }
        catch (Exception exception)
        {
            // Broadcast failures are logged and not rethrown, so a progress update cannot fault
            // the caller's job processing.
            logger.LogWarning(
                exception,
                Resources.ProviderCatalog.dcW(),
                job.BatchId);
        }
    }

    private static async Task AwaitWorkersAsync(
        IEnumerable<BatchWorker> workers,
        IReadOnlyDictionary<string, ProgressSource> progressSources)
    {
        try
        {
            // WhenAll waits for every worker and progress task to finish, even if one faults. On
            // return every task has completed, and their exceptions are discarded by the empty
            // catch.
            await Task.WhenAll(
                workers.Select(static worker => worker.Task)
                    .Concat(progressSources.Values.Select(static source => source.Task)))
                .ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
