/*
 * Builds and reloads the status view of a batch of optimizations. BuildStatusResponse walks the
 * job's plans by Order and, for each one, either loads that optimization's snapshot or falls back
 * to a planning placeholder. When a stop override is passed, it forces unfinished plans into a
 * terminal state, then counts outcomes and adds runtime, worker-slot, failure and event data.
 * RecountStatus re-derives the counts and the leaderboard after conditioning each optimization.
 * LoadStatusResponse and HasValidSnapshot read the persisted batch snapshot under
 * storageRoot/batchId and turn I/O, access and JSON errors into InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using App.Conversion;

namespace WELVORO.Api.Services
{
    public sealed partial class BatchOptimizationService : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// With no batchStatusOverride, status, CompletedAt and Error come from the job. With an
        /// override, CompletedAt and Error come from completedAtOverride and errorOverride, even
        /// when those are null.
        /// </summary>
        private BatchOptimizationStatusResponse BuildStatusResponse(
            BatchOptimizationJob job,
            BatchOptimizationStatus? batchStatusOverride,
            DateTime? completedAtOverride,
            string? errorOverride)
        {
            var responses = new List<OptimizationStatusResponse>();
            // Each plan passes through CloneCopy before it goes into the response. orderedPlans
            // and responses share index positions, one response per plan, and the forcing loop
            // below relies on that.
            var orderedPlans = job.Plans.OrderBy(p => p.Order).Select(CloneCopy).ToList();

            foreach (var plan in orderedPlans)
            {
                // A plan without a current optimization id gets one built from the batch id, the
                // separator constant and the plan id, e.g. batch "b1" and plan "p3" give "b1",
                // separator, "p3".
                var currentOptimizationId = plan.CurrentOptimizationId
                    ?? $"{job.BatchId}{OptimizationJobFileConstants.PlanOptimizationIdSeparator}{plan.PlanId}";

                var currentRequest = CreateIterationRequest(plan.Request, plan.EffectiveRunOn);

                // When no snapshot loads for the id, a planning response is built from the request
                // and the job's start time; otherwise the snapshot is merged with the current
                // request.
                var snapshot = TryLoadSnapshot(currentOptimizationId);
                if (snapshot is null)
                    responses.Add(BuildPlanningOptimizationResponse(currentOptimizationId, currentRequest, job.StartedAt));
                else
                    responses.Add(MergeSnapshot(snapshot, currentRequest));
            }

            var batchStatus = batchStatusOverride ?? job.Status;

            // Only these three overrides force plan states; any other override changes just the
            // batch status.
            if (batchStatusOverride is BatchOptimizationStatus.PartiallyFailed or BatchOptimizationStatus.Failed
                or BatchOptimizationStatus.Cancelled)
            {
                // Cancelled maps to a Cancelled plan status, while PartiallyFailed and Failed both
                // map to Failed. An error text is attached only for Failed, taken from the
                // override, then the job error, then a fixed message.
                var forcedStatus = batchStatusOverride == BatchOptimizationStatus.Cancelled
                    ? OptimizationJobStatus.Cancelled
                    : OptimizationJobStatus.Failed;
                var forcedError = forcedStatus == OptimizationJobStatus.Failed
                    ? errorOverride ?? job.Error ?? "Batch optimization stopped."
                    : null;
                // The completion time falls back from the override to the job and finally to the
                // current UTC time.
                var forcedCompletedAt = completedAtOverride ?? job.CompletedAt ?? DateTime.UtcNow;

                for (var index = 0; index < responses.Count; index++)
                {
                    // Plans that are already terminal, or that carry their own
                    // CurrentOptimizationId, keep their loaded state. Only plans whose id was
                    // synthesized above are forced.
                    if (IsTerminalStatus(responses[index]) || orderedPlans[index].CurrentOptimizationId is not null)
                        continue;

                    responses[index] = ForceTerminalStatus(responses[index], forcedStatus, forcedCompletedAt, forcedError);
                }
            }

            // Progress is completed divided by total times 100, e.g. 3 terminal responses out of 4
            // plans give 75; zero plans give 0 instead of dividing by zero.
            var totalOptimizations = orderedPlans.Count;
            var completedOptimizations = responses.Count(IsTerminalStatus);
            // Response Status is a string, so each count compares against the enum's ToString
            // text.
            var successfulOptimizations = responses.Count(response => response.Status == OptimizationJobStatus.Succeeded.ToString());
            var failedOptimizations = responses.Count(response => response.Status == OptimizationJobStatus.Failed.ToString());
            var runtime = ResolveRuntimeSettings(job.GetRuntimeSettings(), false, job);

            // The three worker-slot dictionaries are copied into new instances, and RecentEvents
            // takes an array copy of the job events before keeping the 50 newest by Timestamp.
            return new BatchOptimizationStatusResponse
            {
                SchemaVersion = 2,
                BatchId = job.BatchId,
                Status = batchStatus.ToString(),
                BatchName = job.Request.BatchName,
                StartedAt = job.StartedAt,
                CompletedAt = batchStatusOverride.HasValue ? completedAtOverride : job.CompletedAt,
                TotalOptimizations = totalOptimizations,
                CompletedOptimizations = completedOptimizations,
                SuccessfulOptimizations = successfulOptimizations,
                FailedOptimizations = failedOptimizations,
                ProgressPercent = totalOptimizations > 0 ? (double)completedOptimizations / totalOptimizations * 100d : 0,
                Error = batchStatusOverride.HasValue ? errorOverride : job.Error,
                MaxConcurrentOptimizations = runtime.MaxConcurrentOptimizations,
                DistributeAcrossWorkers = runtime.DistributeAcrossWorkers,
                WorkerPool = runtime.WorkerPool,
                IncludeLocalWorker = runtime.IncludeLocalWorker,
                SyncRemoteDataBeforeStart = runtime.SyncRemoteDataBeforeStart,
                EffectiveWorkerSlots = runtime.EffectiveWorkerSlots,
                Plans = orderedPlans,
                Optimizations = responses,
                FaultedWorkerBaseSlots = new Dictionary<string, string>(job.FaultedWorkerBaseSlots),
                DrainingWorkerSlots = new Dictionary<string, string>(job.DrainingWorkerSlots),
                QuarantinedWorkerSlots = new Dictionary<string, string>(job.QuarantinedWorkerSlots),
                WorkerSlots = BuildWorkerSlotOverlays(job, runtime, responses),
                FailureCounters = BuildFailureCounters(job, orderedPlans, responses),
                Leaderboard = BuildLeaderboard(responses),
                RecentEvents = job.Events
                    .ToArray()
                    .OrderByDescending(evt => evt.Timestamp)
                    .Take(50)
                    .ToList()
            };
        }

        /// <summary>
        /// Only Failed responses are classified: StrategyCriteria counts as strategy, Unknown as
        /// unknown, and every other kind as infrastructure. Interrupted, Requeued and Exhausted
        /// come from job and plan state, not from the responses.
        /// </summary>
        private static BatchOptimizationFailureCounters BuildFailureCounters(
            BatchOptimizationJob job,
            IReadOnlyList<BatchOptimizationPlanState> orderedPlans,
            IReadOnlyList<OptimizationStatusResponse> responses)
        {
            var unknown = 0;
            var strategyFailed = 0;
            var infrastructureFailed = 0;
            foreach (var response in responses.Where(response => response.Status == OptimizationJobStatus.Failed.ToString()))
            {
                var kind = ClassifyFailure(response);
                if (kind == BatchOptimizationFailureKind.StrategyCriteria) strategyFailed++;
                else if (kind == BatchOptimizationFailureKind.Unknown) unknown++;
                else infrastructureFailed++;
            }

            return new BatchOptimizationFailureCounters
            {
                StrategyFailed = strategyFailed,
                InfrastructureFailed = infrastructureFailed,
                Interrupted = job.SupersededOptimizationIds.Count,
                Requeued = orderedPlans.Sum(plan => plan.RequeueCount),
                Exhausted = orderedPlans.Count(plan => plan.ExhaustionReason is not null),
                UnknownFailed = unknown
            };
        }

        /// <summary>
        /// An empty Optimizations list returns the same instance untouched. Otherwise every
        /// optimization is conditioned with its default selection, counts and the leaderboard are
        /// rebuilt from the conditioned list, and all other fields, including FailureCounters and
        /// WorkerSlots, are copied as they stand.
        /// </summary>
        private BatchOptimizationStatusResponse RecountStatus(BatchOptimizationStatusResponse response)
        {
            if (response.Optimizations.Count == 0)
                return response;

            var conditionedOptimizations = response.Optimizations
                .Select(optimization => ApplyHistogramConditioning(optimization, ResolveDefaultSelected(optimization)))
                .ToList();

            var completedOptimizations = conditionedOptimizations.Count(IsTerminalStatus);
            var successfulOptimizations = conditionedOptimizations.Count(response => response.Status == OptimizationJobStatus.Succeeded.ToString());
            var failedOptimizations = conditionedOptimizations.Count(response => response.Status == OptimizationJobStatus.Failed.ToString());

            // ProgressPercent here divides by the stored TotalOptimizations rather than the list
            // size, e.g. 2 completed with a stored total of 8 gives 25.
            return new BatchOptimizationStatusResponse
            {
                SchemaVersion = response.SchemaVersion,
                BatchId = response.BatchId,
                Status = response.Status,
                BatchName = response.BatchName,
                StartedAt = response.StartedAt,
                CompletedAt = response.CompletedAt,
                TotalOptimizations = response.TotalOptimizations,
                CompletedOptimizations = completedOptimizations,
                SuccessfulOptimizations = successfulOptimizations,
                FailedOptimizations = failedOptimizations,
                ProgressPercent = completedOptimizations * 100d / response.TotalOptimizations,
                Error = response.Error,
                MaxConcurrentOptimizations = response.MaxConcurrentOptimizations,
                DistributeAcrossWorkers = response.DistributeAcrossWorkers,
                WorkerPool = response.WorkerPool,
                IncludeLocalWorker = response.IncludeLocalWorker,
                SyncRemoteDataBeforeStart = response.SyncRemoteDataBeforeStart,
                EffectiveWorkerSlots = response.EffectiveWorkerSlots,
                Plans = response.Plans,
                Optimizations = conditionedOptimizations,
                FaultedWorkerBaseSlots = response.FaultedWorkerBaseSlots,
                DrainingWorkerSlots = response.DrainingWorkerSlots,
                QuarantinedWorkerSlots = response.QuarantinedWorkerSlots,
                WorkerSlots = response.WorkerSlots,
                FailureCounters = response.FailureCounters,
                Leaderboard = BuildLeaderboard(conditionedOptimizations),
                RecentEvents = response.RecentEvents
            };
        }

        /// <summary>
        /// Returns null only when the batch directory does not exist. An existing directory without
        /// the snapshot file, or one holding the legacy pre-schema format, throws instead.
        /// </summary>
        private BatchOptimizationStatusResponse? LoadStatusResponse(string batchId)
        {
            // The batch id is validated before it is combined into any path under storageRoot.
            NameValidation.ValidateName(batchId, nameof(batchId));
            var batchDirectory = Path.Combine(storageRoot, batchId);
            if (!Directory.Exists(batchDirectory))
                return null;

            var path = Path.Combine(batchDirectory, OptimizationJobFileConstants.SnapshotFileName);
            if (!File.Exists(path))
                throw new InvalidDataException($"Persisted batch snapshot '{batchId}' is missing '{OptimizationJobFileConstants.SnapshotFileName}'.");

            // A legacy snapshot is reported first and then rejected, so it is never deserialized
            // here.
            if (ResolveSnapshotFormat(batchId) == PersistedBatchSnapshotFormat.LegacyPreSchema)
            {
                ReportLegacySnapshot(batchId);
                throw new InvalidDataException($"Persisted batch snapshot '{batchId}' uses the pre-schema legacy plan format in '{OptimizationJobFileConstants.SnapshotFileName}' and cannot be loaded automatically.");
            }

            try
            {
                var loadedSnapshot = WelvoroJsonSerializer.Deserialize<BatchOptimizationStatusResponse>(ReadPersistedBatchSnapshot(path), BatchSnapshotJsonOptions);

                if (loadedSnapshot is null)
                    throw new InvalidDataException($"Persisted batch snapshot '{batchId}' could not be deserialized.");

                // The loaded snapshot's top-level batch id must agree with the requested one
                // before it is returned.
                EnsureTopLevelBatchIdMatches(loadedSnapshot, batchId);
                return loadedSnapshot;
            }
            catch (InvalidDataException)
            {
                // InvalidDataException raised inside the try is rethrown as is, so the generic
                // wrapper below does not nest it.
                throw;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // I/O, access and JSON failures become InvalidDataException with the original kept
                // as the inner exception; any other exception type propagates unchanged.
                throw new InvalidDataException($"Persisted batch snapshot '{batchId}' could not be loaded.", ex);
            }
        }

        /// <summary>
        /// A missing snapshot file throws, a legacy-format file returns false without being
        /// reported, and any other file returns true only after ValidatePersistedBatchSnapshot
        /// finishes with its contents.
        /// </summary>
        private bool HasValidSnapshot(string batchId)
        {
            NameValidation.ValidateName(batchId, nameof(batchId));
            var path = Path.Combine(storageRoot, batchId, OptimizationJobFileConstants.SnapshotFileName);
            if (!File.Exists(path))
                throw new InvalidDataException($"Persisted batch snapshot '{batchId}' is missing '{OptimizationJobFileConstants.SnapshotFileName}'.");

            if (DetectSnapshotFormat(path, batchId) == PersistedBatchSnapshotFormat.LegacyPreSchema)
                return false;

            ValidatePersistedBatchSnapshot(ReadPersistedBatchSnapshot(path), batchId);
            return true;
        }
    }
}
