/*
 * Shuts down the batch optimization service and syncs historical data to remote workers.
 * StopCoreAsync waits for cancellation and then snapshots jobs and pending tasks under syncRoot.
 * It signals a graceful stop, waits for the work to finish and gathers errors, then stops and
 * disposes every job and the cancellation source. SyncWorkerDataAsync holds a per-key semaphore
 * and checks completed keys twice, so a finished worker/data sync is not repeated within a job.
 * ObserveTaskAsync awaits a task and records its failure instead of throwing.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Core.Interfaces;
using WELVORO.Core.Models;
using WELVORO.CTrader.Models;
using WELVORO.CTrader.Services;
using WELVORO.Optimization;
using WELVORO.PluginSdk;
using WELVORO.Simulation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Api.Services;

public sealed partial class BatchOptimizationService : IDisposable, IAsyncDisposable
{
    private async Task StopCoreAsync(Task cancellationTask)
    {
        // Wait for the service-wide cancellation to be signalled first
        await cancellationTask.ConfigureAwait(false);

        List<Exception> errors = [];
        BatchOptimizationJob[] batchJobs = [];
        try
        {
            // Faults are recorded rather than thrown, so shutdown carries on.
            await ObserveTaskAsync(disposalCompletion.Task, errors).ConfigureAwait(false);

            // Snapshot active batch jobs and tasks from service-level tracking
            Task[] batchTasks;
            // Copying under the lock keeps later changes to jobs or pendingTasks out of the loops
            // below.
            lock (syncRoot)
            {
                batchJobs = jobs.Values.ToArray();
                batchTasks = pendingTasks.ToArray();
            }

            // Trigger batch-local + worker + web graceful-stop tokens
            foreach (var batchJob in batchJobs)
                batchJob.CancelForGracefulStop();

            try
            {
                // Any fault is ignored here so the remaining shutdown steps still run.
                await Task.WhenAll(batchTasks).ConfigureAwait(false);
            }
            catch
            {
            }

            lock (syncRoot)
            {
                // Moving the service's stored errors into the local list and clearing them reports
                // each error once.
                errors.AddRange(this.errors);
                this.errors.Clear();
            }

            await ObserveTaskAsync(Task.WhenAll(batchJobs.Select(job => job.WaitForCompletionAsync())), errors).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AddError(errors, ex);
        }
        finally
        {
            // Stop and dispose all job-local instances
            HashSet<BatchOptimizationJob> jobs = new(ReferenceEqualityComparer.Instance);
            // The reference-equality set merges the snapshot with jobs added since, so a job held
            // in both is stopped and disposed once.
            jobs.UnionWith(batchJobs);
            jobs.UnionWith(this.jobs.Values);

            foreach (var job in jobs)
            {
                // Each job gets its own try so one failure does not block disposal of the rest.
                try
                {
                    job.Stop();
                    job.Dispose();
                }
                catch (Exception ex)
                {
                    AddError(errors, ex);
                }
            }

            this.jobs.Clear();

            // Finally, dispose the service-level CTS which has already been cancelled
            cancellationSource.Dispose();
        }

        // Errors are thrown only after all cleanup has finished.
        if (errors.Count > 0)
            throw new AggregateException("One or more errors occurred while stopping batch optimization service", errors);
    }

    private async Task SyncWorkerDataAsync(OptimizationRequest request, CancellationToken cancellationToken, RemoteWorkerClient worker, BatchOptimizationJob job)
    {
        if (historicalDataSyncService == null)
            throw new InvalidOperationException(Localization.Messages.HistoricalDataSyncUnavailable());

        var syncRequest = optimizationService.PrepareDataSyncRequest(request, cancellationToken);
        // Adding the worker name keeps the same data on different workers as separate keys.
        var syncKey = worker.WorkerName + Localization.Messages.SyncKeySeparator() + historicalDataSyncService.CreateSyncKey(syncRequest);

        // Skips the lock when the sync is already done.
        if (job.CompletedRemoteDataSyncKeys.ContainsKey(syncKey))
            return;

        var syncLock = job.RemoteDataSyncLocks.GetOrAdd(syncKey, _ => new SemaphoreSlim(1, 1));
        await syncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have finished the sync while this one
            // waited.
            if (job.CompletedRemoteDataSyncKeys.ContainsKey(syncKey))
                return;

            var result = await historicalDataSyncService
                .EnsureWorkerDataAsync(worker, syncRequest, request.Algorithm, cancellationToken, false)
                .ConfigureAwait(false);
            // Marked only after success, so if EnsureWorkerDataAsync throws, the key stays open
            // and a later call retries.
            job.CompletedRemoteDataSyncKeys[syncKey] = true;

            logger.LogInformation(
                Localization.Messages.WorkerDataSyncCompleted(),
                worker.WorkerName,
                result.RequiredFileCount,
                result.UploadedFileCount,
                result.UploadedBytes);
        }
        finally
        {
            syncLock.Release();
        }
    }

    private static async Task ObserveTaskAsync(Task task, List<Exception> errors)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // task.Exception holds every inner error, while await rethrows only the first.
            AddError(errors, task.Exception ?? ex);
        }
    }
}
