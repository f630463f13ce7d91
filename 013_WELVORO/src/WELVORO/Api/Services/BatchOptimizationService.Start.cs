/*
 * Rebuilds a running batch job from a persisted status snapshot after a restart and resumes it.
 * Plans are deep-copied in index order into a new job, and worker-slot maps and recent events are
 * carried over. Each plan's current optimization is then checked against stored results and the
 * remote job tracker: finished ones go into completedStatuses, and plans that never started are
 * queued as pending. The job is then registered, snapshotted and handed to RunBatchAsync in the
 * background. If that fails, registration and recorded statuses are rolled back and the job is
 * disposed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Runtime.InteropServices;
using WELVORO.Api.Models;
using App.Conversion;
using Microsoft.Extensions.Logging;
using ApiBatchOptimizationRequest = WELVORO.Api.Models.BatchOptimizationRequest;
using ApiOptimizationRequest = WELVORO.Api.Models.OptimizationRequest;

namespace WELVORO.Api.Services;

public sealed partial class BatchOptimizationService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Expects status.Plans and status.Optimizations to describe the same plans. The reconciliation
    /// loop pairs them with job.Plans by position, not by Index.
    /// </summary>
    private void StartBatchOptimization(BatchOptimizationStatusResponse status, IDisposable scheduledProgressReporter)
    {
        // Each plan request is deep-copied with its EffectiveRunOn, so the rebuilt job shares no
        // request objects with the snapshot.
        var job = new BatchOptimizationJob
        {
            BatchId = status.BatchId,
            Request = new ApiBatchOptimizationRequest
            {
                Optimizations = status.Plans
                    .OrderBy(plan => plan.Index)
                    .Select(plan => DeepCopyOptimizationRequest(plan.Request, plan.EffectiveRunOn))
                    .ToList(),
                MaxConcurrentOptimizations = status.MaxConcurrentOptimizations,
                DistributeAcrossWorkers = status.DistributeAcrossWorkers,
                WorkerPool = status.WorkerPool.ToList(),
                IncludeLocalWorker = status.IncludeLocalWorker,
                SyncRemoteDataBeforeStart = status.SyncRemoteDataBeforeStart,
                BatchName = status.BatchName
            },
            Status = BatchOptimizationStatus.Running,
            StartedAt = status.StartedAt
        };
        job.AttachProgressReporter(scheduledProgressReporter);
        job.InitializeRuntimeSettings(job.Request);
        job.WorkerSlots.AddRange(status.WorkerSlots.Select(slot => WorkerSlot.FromStatus(slot)));
        // Tied to the service's cancellation source, so cancelling the service also cancels the
        // restored batch.
        job.LinkCancellation(cancellationSource.Token);

        foreach (var plan in status.Plans.OrderBy(plan => plan.Index))
        {
            // A second, separate copy from the one placed in job.Request, so the plan's effective
            // request is its own instance.
            var effectiveOpt = DeepCopyOptimizationRequest(plan.Request, plan.EffectiveRunOn);
            var work = new BatchPlan(
                plan.Index,
                plan.PlanId,
                plan.Request,
                effectiveOpt);
            // Restores the current optimization, assigned slot and infrastructure retry counters,
            // so retry limits are not reset by a restart.
            work.RestoreState(
                plan.CurrentOptimizationId,
                plan.WorkerSlotId,
                plan.InfrastructureRetryCount,
                plan.InfrastructureRetryExhausted,
                plan.SupersededOptimizationIds);
            job.Plans.Add(work);
            // Superseded ids are also flagged at job level.
            foreach (var supersededOptimizationId in plan.SupersededOptimizationIds)
            {
                job.SupersededOptimizationIds[supersededOptimizationId] = true;
            }
        }

        foreach (var faultedWorkerBaseSlot in status.FaultedWorkerBaseSlots)
        {
            job.FaultedWorkerBaseSlots[faultedWorkerBaseSlot.Key] = faultedWorkerBaseSlot.Value;
        }

        foreach (var drainingWorkerSlot in status.DrainingWorkerSlots)
        {
            job.DrainingWorkerSlots[drainingWorkerSlot.Key] = drainingWorkerSlot.Value;
        }

        foreach (var quarantinedWorkerSlot in status.QuarantinedWorkerSlots)
        {
            job.QuarantinedWorkerSlots[quarantinedWorkerSlot.Key] = quarantinedWorkerSlot.Value;
        }

        // Events are enqueued oldest first, whatever order the snapshot stored them in.
        foreach (var evt in status.RecentEvents.OrderBy(evt => evt.Timestamp))
        {
            job.Events.Enqueue(evt);
        }

        // Used as the completion time for optimizations that are marked failed below.
        var now = CalculateCheckpointTime(DateTime.UtcNow, status.StartedAt);
        for (var index = 0; index < job.Plans.Count; index++)
        {
            var plan = job.Plans[index];
            var planStatus = status.Plans[index];
            var optimization = status.Optimizations[index];
            var optimizationId = planStatus.CurrentOptimizationId;
            // No current optimization means the plan never started, so it simply waits in the
            // pending queue.
            if (optimizationId is null)
            {
                job.PendingPlans.Enqueue(plan);
                continue;
            }

            var effectiveOpt = plan.GetEffectiveRequest();
            var result = GetOptimizationResult(optimizationId);
            var remoteJob = remoteJobTracker?.GetJobInfo(optimizationId);
            // A tracked remote entry must be an optimization that carries its request; otherwise
            // the whole restore aborts.
            if (remoteJob != null
                && (!string.Equals(remoteJob.JobType, "optimization", StringComparison.OrdinalIgnoreCase)
                    || remoteJob.OptimizationRequest == null))
            {
                throw new InvalidDataException($"Optimization {optimizationId} was restored without its original request payload.");
            }

            var remoteRequest = remoteJob?.OptimizationRequest;
            // Refuses to attach a remote job whose request differs from the plan's effective
            // request.
            if (remoteRequest != null && !RequestsMatch(effectiveOpt, remoteRequest))
            {
                throw new InvalidDataException($"Optimization {optimizationId} does not match the request stored for plan {plan.PlanId}.");
            }

            // Registered before the outcome checks, so every restored id counts toward
            // StartedOptimizationsCount, even if it is already finished.
            job.TrackOptimization(optimizationId);
            job.StartedOptimizations[optimizationId] = true;
            job.OptimizationRequestsById[optimizationId] = remoteJob?.OptimizationRequest ?? effectiveOpt;
            job.OptimizationPlansById[optimizationId] = plan;

            // A terminal stored result takes precedence over the snapshot's own status.
            if (result != null && IsTerminal(result.Status))
            {
                completedStatuses[optimizationId] = BuildStatusFromResult(result);
                continue;
            }

            // With no stored result and no remote job, a non-terminal optimization cannot be
            // resumed and is recorded as failed.
            if (remoteJob == null && !IsTerminal(optimization.Status))
            {
                completedStatuses[optimizationId] = BuildTerminalResponse(optimization, OptimizationJobStatus.Failed, now, "Optimization was interrupted and could not be recovered.");
                continue;
            }

            // Still active remotely: only the worker slot is remembered, and RunBatchAsync picks
            // it up from there.
            if (!IsTerminal(optimization.Status))
            {
                if (!string.IsNullOrWhiteSpace(planStatus.WorkerSlotId))
                {
                    job.StartedWorkerSlotsById[optimizationId] = planStatus.WorkerSlotId;
                }

                continue;
            }

            // Otherwise the snapshot already held a terminal status, which is copied as is.
            completedStatuses[optimizationId] = CopyStatusResponse(optimization);
        }

        job.StartedOptimizationsCount = job.OptimizationIds.Count;
        AddEvent(job, "info", "batch_restored", "Batch restored after restart.", null, null, null);

        // A second restore of the same batch id fails here, before anything is launched.
        if (!jobs.TryAdd(job.BatchId, job))
        {
            throw new InvalidDataException($"Batch job {job.BatchId} already exists.");
        }

        webSocketHandler?.InitializeJobBuffer(job.BatchId);

        try
        {
            PersistSnapshot(job, BatchOptimizationStatus.Running, null, null);
            // The background run is started while holding syncRoot.
            lock (syncRoot)
            {
                ObserveBackgroundTask(Task.Run(() => RunBatchAsync(job)));
            }
            logger.LogWarning("Batch optimization {BatchId} restored and resumed.", status.BatchId);
        }
        catch
        {
            // Undoes the registration and the statuses recorded above, so a failed restore leaves
            // no partial job behind.
            jobs.TryRemove(job.BatchId, out _);
            foreach (var optimizationId in job.OptimizationIds)
            {
                completedStatuses.TryRemove(optimizationId, out _);
            }

            job.DetachProgressReporter();
            job.Dispose();
            throw;
        }
    }
}
