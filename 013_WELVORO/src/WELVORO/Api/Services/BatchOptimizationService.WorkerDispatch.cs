/*
 * Hands a batch job's queued optimization plans to worker slots and sorts out what went wrong when
 * a run fails. MakeSlotKeysUnique numbers duplicate slot keys so that each slot can be told apart.
 * TryDequeueEligible and TryTakeWorker drain a concurrent queue until they reach the first entry
 * that passes a filter, put the skipped and unexamined entries back in their earlier order, and
 * return that entry. HandleWorkerFault marks a worker as faulted and clears a plan's assignment,
 * up to a reassignment cap of 3. ClassifyFailure maps a status's state and error text to a failure
 * kind.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WELVORO.Api.Models;
using App.Conversion;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class BatchOptimizationService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Counts each base key (ignoring case) first, so only keys that occur more than once get
    /// suffixes. For example, slots with keys "A", "a", "B" become "A#1", "a#2", "B". The result
    /// keeps the input's count and order.
    /// </summary>
    private static IReadOnlyList<WorkerSlot> MakeSlotKeysUnique(IReadOnlyList<WorkerSlot> slots)
    {
        var groups = slots.GroupBy(slot => slot.BaseSlotKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var expanded = new List<WorkerSlot>(slots.Count);

        foreach (var slot in slots)
        {
            // The first occurrence of a key is numbered 1, and the counter always holds the next
            // number to use.
            if (!counters.TryGetValue(slot.BaseSlotKey, out var index))
            {
                index = 1;
            }

            counters[slot.BaseSlotKey] = index + 1;

            // The display name gets the same "#index" suffix as the key, so both stay matched.
            var slotKey = groups[slot.BaseSlotKey] > 1
                ? $"{slot.BaseSlotKey}#{index}"
                : slot.BaseSlotKey;

            var displayName = groups[slot.BaseSlotKey] > 1
                ? $"{slot.DisplayName}#{index}"
                : slot.DisplayName;

            // BaseSlotKey and RunOn are copied unchanged, so grouping by base key still works on
            // the expanded slots.
            expanded.Add(new WorkerSlot(slot.BaseSlotKey, displayName, slot.RunOn)
            {
                SlotKey = slotKey
            });
        }

        return expanded;
    }

    /// <summary>
    /// Without stealing this is a plain dequeue. With stealing it returns the oldest request whose
    /// base slot key is not in rejectBaseSlots. If none qualifies, every drained request is put
    /// back and request is null.
    /// </summary>
    internal static bool TryDequeueEligible(ConcurrentQueue<OptimizationRequest> queue, ISet<string> rejectBaseSlots, bool stealing, out OptimizationRequest request)
    {
        if (!stealing)
        {
            return queue.TryDequeue(out request);
        }

        var rejected = new List<OptimizationRequest>();
        var remaining = new List<OptimizationRequest>();
        while (queue.TryDequeue(out var next))
        {
            var baseSlot = GetBaseSlotKey(next);
            if (rejectBaseSlots.Contains(baseSlot))
            {
                rejected.Add(next);
                continue;
            }

            // Drains the rest of the queue so the rejected requests can be re-enqueued ahead of
            // it, which keeps their original relative order.
            while (queue.TryDequeue(out var rest))
            {
                remaining.Add(rest);
            }

            foreach (var req in rejected)
            {
                queue.Enqueue(req);
            }

            foreach (var req in remaining)
            {
                queue.Enqueue(req);
            }

            request = next;
            return true;
        }

        foreach (var req in rejected)
        {
            queue.Enqueue(req);
        }

        request = null;
        return false;
    }

    /// <summary>
    /// When the job does not distribute across workers, the head plan is taken with no worker slot.
    /// Otherwise the first plan for which SelectWorkerSlot finds a slot among the active ones is
    /// taken.
    /// </summary>
    private bool TryTakeWorker(
        BatchOptimizationJob job,
        ConcurrentQueue<BatchPlan> planQueue,
        ISet<string> rejectWorkerSlots,
        out BatchPlan item,
        out OptimizationRequest assignedRequest,
        out WorkerSlot workerSlot)
    {
        var runtimeSettings = job.GetRuntimeSettings();
        if (!runtimeSettings.DistributeAcrossWorkers)
        {
            workerSlot = null;
            if (!planQueue.TryDequeue(out item))
            {
                item = null;
                assignedRequest = null;
                return false;
            }

            assignedRequest = item.GetRequest();
            return true;
        }

        var allActiveSlots = GetActiveWorkerSlots(job, runtimeSettings);
        // With no active slots the queue is left untouched and nothing is taken.
        if (allActiveSlots.Count == 0)
        {
            item = null;
            assignedRequest = null;
            workerSlot = null;
            return false;
        }

        var deferred = new List<BatchPlan>();
        while (planQueue.TryDequeue(out var nextRequest))
        {
            var request = nextRequest.GetRequest();
            var selectedWorker = SelectWorkerSlot(request, allActiveSlots, rejectWorkerSlots);
            if (selectedWorker == null)
            {
                // A plan with no usable slot is deferred, not dropped, and it goes back to the
                // front of the queue later.
                deferred.Add(nextRequest);
                continue;
            }

            var remaining = new List<BatchPlan>();
            while (planQueue.TryDequeue(out var rest))
            {
                remaining.Add(rest);
            }

            foreach (var plan in deferred)
            {
                planQueue.Enqueue(plan);
            }

            foreach (var plan in remaining)
            {
                planQueue.Enqueue(plan);
            }

            item = nextRequest;
            // A request that already names a RunOn keeps it. Otherwise a copy is made that carries
            // the selected slot's RunOn.
            assignedRequest = string.IsNullOrWhiteSpace(request.RunOn)
                ? WithRunOn(request, selectedWorker.RunOn)
                : request;
            workerSlot = selectedWorker;
            return true;
        }

        // Nothing could be placed, so every drained plan is restored in its original order.
        foreach (var plan in deferred)
        {
            planQueue.Enqueue(plan);
        }

        item = null;
        assignedRequest = null;
        workerSlot = null;
        return false;
    }

    /// <summary>
    /// Returns true only when the exception is a worker fault and the plan still accepts a
    /// reassignment under the cap of 3. A false return leaves the failure to the caller's normal
    /// handling.
    /// </summary>
    private bool HandleWorkerFault(BatchOptimizationJob job, BatchPlan item, OptimizationRequest request, WorkerSlot workerSlot, Exception ex)
    {
        const int maxReassignments = 3;

        if (!IsWorkerFault(ex))
        {
            return false;
        }

        if (!item.TryCountReassignment(maxReassignments, out var count))
        {
            return false;
        }

        if (workerSlot != null)
        {
            // Stores the latest error message by base key, replacing any earlier message for that
            // worker.
            job.FaultedWorkerBaseSlots[workerSlot.BaseSlotKey] = ex.Message;
        }

        // Clears the worker and RunOn so the request has no RunOn again, which lets
        // TryTakeWorker's WithRunOn step assign a new one. The plan is also taken off the job's
        // pending plans.
        item.AssignWorker(null, WithRunOn(request, null));
        RemovePendingPlan(job.PendingPlans, item);

        RecordJobEvent(
            job,
            Localization.Messages.Ib(),
            Localization.Messages.Ip(),
            request.Algorithm + Localization.Messages.IQ(),
            workerSlot?.BaseSlotKey ?? request.RunOn,
            null,
            new Dictionary<string, string>
            {
                [Localization.Messages.Iq()] = ex.Message,
                [Localization.Messages.IR()] = count.ToString(CultureInfo.InvariantCulture),
            });

        // The worker label falls back to the request's RunOn and then to "unassigned" when no slot
        // is known.
        logger.LogWarning(
            ex,
            "[Batch] Reassigning plan {Batch}:{Algo} away from faulted worker {WorkerSlot} (reassignment {Count}/{Max}).",
            job.BatchId,
            request.Algorithm,
            workerSlot?.DisplayName ?? request.RunOn ?? "unassigned",
            count,
            maxReassignments);
        return true;
    }

    /// <summary>
    /// Checks run in order and the first match wins. A cancelled status therefore wins over any
    /// error text, and both native kinds need two texts to appear together.
    /// </summary>
    private static BatchOptimizationFailureKind ClassifyFailure(OptimizationStatusResponse status)
    {
        // A null error becomes empty, so the text checks simply fail instead of throwing.
        var error = status.Error ?? string.Empty;
        if (status.Status == Localization.Messages.eR())
        {
            return BatchOptimizationFailureKind.Cancelled;
        }

        if (error.Contains(Localization.Messages.IS(), StringComparison.OrdinalIgnoreCase))
        {
            return BatchOptimizationFailureKind.StrategyCriteria;
        }

        // This matches only when no backtests completed and the status equals the Hf() message.
        if (status.CompletedBacktests == 0 && status.Status == Localization.Messages.Hf())
        {
            return BatchOptimizationFailureKind.OptimizationNoRows;
        }

        if (error.Contains(Localization.Messages.iA(), StringComparison.OrdinalIgnoreCase))
        {
            return BatchOptimizationFailureKind.RemoteConnectionReset;
        }

        if (error.Contains(Localization.Messages.IV(), StringComparison.OrdinalIgnoreCase)
            || error.Contains(Localization.Messages.Iv(), StringComparison.OrdinalIgnoreCase))
        {
            return BatchOptimizationFailureKind.RemoteTimeout;
        }

        if (error.Contains(Localization.Messages.ia(), StringComparison.OrdinalIgnoreCase)
            && error.Contains(Localization.Messages.iB(), StringComparison.OrdinalIgnoreCase))
        {
            return BatchOptimizationFailureKind.NativeUnsupported;
        }

        if (error.Contains(Localization.Messages.ia(), StringComparison.OrdinalIgnoreCase)
            && error.Contains(Localization.Messages.ib(), StringComparison.OrdinalIgnoreCase))
        {
            return BatchOptimizationFailureKind.NativeCrash;
        }

        if (error.Contains(Localization.Messages.iC(), StringComparison.OrdinalIgnoreCase)
            || error.Contains(Localization.Messages.ic(), StringComparison.OrdinalIgnoreCase))
        {
            return BatchOptimizationFailureKind.DataMissing;
        }

        if (error.Contains(Localization.Messages.iD(), StringComparison.OrdinalIgnoreCase)
            || error.Contains(Localization.Messages.id(), StringComparison.OrdinalIgnoreCase))
        {
            return BatchOptimizationFailureKind.DataMismatch;
        }

        if (error.Contains(Localization.Messages.iE(), StringComparison.OrdinalIgnoreCase))
        {
            return BatchOptimizationFailureKind.ApiExited;
        }

        // IsConnectionResetError runs last as a fallback, so every more specific text match takes
        // precedence over it.
        if (IsConnectionResetError(error))
        {
            return BatchOptimizationFailureKind.RemoteConnectionReset;
        }

        return BatchOptimizationFailureKind.Unknown;
    }
}
