/*
 * Runs optimization batches. Each batch's plans wait in a pending queue, and a fixed number of
 * worker loops each take a plan together with a free worker slot. A loop starts the plan as an
 * optimization through OptimizationService, waits for its end, and requeues it when
 * HandleWorkerFault accepts the failure. After every start and finish, the job is rebuilt into a
 * status response, saved as the batch snapshot under the job's PersistenceGate and raised through
 * statusUpdated. At start the storage root is scanned, and public operations pass through
 * EnterOperation so that shutdown can wait for the last one to leave.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Serialization;
using App.Conversion;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// BatchOptimizationService's state
/// restore at start, the run core (plans taken by worker slots and run through
/// OptimizationService), snapshots and history, runtime settings and slot answers.
/// </summary>
public sealed partial class BatchOptimizationService
{
    private static readonly TimeSpan DefaultCancellationReconciliationTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Web defaults mean camel-case property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions BatchSnapshotJsonOptions = new(JsonSerializerDefaults.Web);
    private readonly JsonSerializerOptions jsonReadOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The same defaults, but written indented.
    /// </summary>
    private readonly JsonSerializerOptions jsonWriteOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Guarded by historyLock and set only once; after that, the history scan never runs again.
    /// </summary>
    private bool historyLoaded;

    internal Action<BatchOptimizationStatusResponse>? BeforePersistBatchSnapshotForTesting { get; set; }
    internal Action<BatchOptimizationHistoryEntry>? BeforePersistBatchHistoryForTesting { get; set; }

    public IReadOnlyList<BatchOptimizationJob> GetAllBatches() => jobs.Values.ToArray();

    /// <summary>
    /// A batch of this run is built from its live job; any other id is read from storage.
    /// </summary>
    public BatchOptimizationStatusResponse? GetBatchStatus(string batchId) =>
        jobs.TryGetValue(batchId, out var job) ? BuildStatusResponse(job, null, null, null) : LoadStatusResponse(batchId);

    public BatchOptimizationRuntimeSettingsResponse? UpdateRuntimeSettings(string batchId, BatchOptimizationRuntimeUpdateRequest request)
    {
        using (EnterOperation())
        {
            if (!jobs.TryGetValue(batchId, out var job))
                return null;
            // Derived from the request alone, so a DistributeAcrossWorkers left null counts as
            // false here.
            var requiresRemoteWorkers = CustomerReleaseMode.RequiresRemoteWorkersForBatch(request.DistributeAcrossWorkers == true, request.WorkerPool, null);
            // The merge, the validation and the swap all happen inside the job's lock. A failed
            // validation keeps the old settings and throws before anything below runs.
            var applied = job.UpdateRuntimeSettings(request, current => ValidateRuntimeSettings(current, requiresRemoteWorkers));
            RecordJobEvent(job, "info", "runtime_settings_updated", "Runtime settings updated.", null, null, null);
            // Null arguments keep the job's own status, completion and error, so this call only
            // rewrites the snapshot with the new settings.
            UpdateJobState(job, null, null, null);
            return BuildRuntimeSettingsResponse(applied, true, job);
        }
    }

    public BatchWorkerSlotOperationResponse? AddWorkerSlot(string batchId, BatchWorkerSlotAddRequest request)
    {
        using (EnterOperation())
        {
            if (!jobs.TryGetValue(batchId, out var job))
                return null;
            // A blank name means the local worker; any other name is trimmed.
            var workerName = string.IsNullOrWhiteSpace(request.WorkerName) ? LocalWorkerName : request.WorkerName.Trim();
            BatchOptimizationRuntimeSettingsResponse applied;
            // The read, the change and the slot rebuild share one lock, so two concurrent adds
            // cannot both start from the same MaxConcurrentOptimizations. The lock inside
            // UpdateRuntimeSettings re-enters it on the same thread.
            lock (job.PersistenceGate)
            {
                var settings = job.GetRuntimeSettings();
                var pool = settings.WorkerPool.ToList();
                var local = IsLocalWorkerName(workerName);
                // A local name is not added to the pool; it only switches IncludeLocalWorker on.
                if (!local)
                    pool.Add(workerName);
                // Example: with max 2 and pool ["a"], adding a remote worker "b" gives max 3, pool
                // ["a", "b"] and DistributeAcrossWorkers true. Validation runs without requiring
                // remote workers, so the tier gate is not asked.
                applied = job.UpdateRuntimeSettings(new BatchOptimizationRuntimeUpdateRequest
                {
                    MaxConcurrentOptimizations = settings.MaxConcurrentOptimizations + 1,
                    DistributeAcrossWorkers = settings.DistributeAcrossWorkers || !local,
                    IncludeLocalWorker = settings.IncludeLocalWorker || local,
                    WorkerPool = pool
                }, current => ValidateRuntimeSettings(current, false));
                // The slot list is rebuilt from the new settings, so GetActiveWorkerSlots can
                // offer the added slot to the worker loops.
                job.WorkerSlots.Clear();
                job.WorkerSlots.AddRange(BuildWorkerSlots(applied, false));
            }

            UpdateJobState(job, null, null, null);
            RecordJobEvent(job, "info", "worker_slot_added", "Worker slot " + workerName + " added.", workerName, null, null);
            return new BatchWorkerSlotOperationResponse
            {
                BatchId = batchId,
                SlotId = workerName,
                Operation = "add",
                Applied = true,
                Message = "Worker slot " + workerName + " added.",
                RuntimeSettings = BuildRuntimeSettingsResponse(applied, true, job),
                Slots = BuildSlotResponses(job)
            };
        }
    }

    /// <summary>Cancels a running batch and waits for its run to settle; null for an unknown id.</summary>
    public async Task<BatchOptimizationStatusResponse?> CancelBatchAsync(string batchId)
    {
        // An id not held in memory is answered from storage, and nothing is cancelled.
        if (!jobs.TryGetValue(batchId, out var job))
            return LoadStatusResponse(batchId);
        // The batch token is cancelled first, so the worker loops stop taking plans; then each
        // tracked optimization is asked to cancel.
        job.Cancel();
        foreach (var optimizationId in job.OptimizationIds.ToArray())
            optimizationService.GetJob(optimizationId)?.TryRequestCancel();
        try
        {
            // WaitAsync throws TimeoutException when the run has not completed within
            // cancellationReconciliationTimeout.
            await job.WaitForCompletionAsync().WaitAsync(cancellationReconciliationTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Still settling: the answer shows the batch as it stands, which the endpoint reports as a conflict.
        }

        return BuildStatusResponse(job, null, null, null);
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        // The exchange lets only the first call run the shutdown; later calls return at once.
        if (Interlocked.Exchange(ref faultCount, 1) != 0)
            return;
        await StopCoreAsync(ShutdownAsync()).ConfigureAwait(false);
    }

    private async Task CompleteShutdownAsync(Task gate) => await gate.ConfigureAwait(false);

    // ---- restore at start ----

    private static object[] CreateHistoryFileGates() => Enumerable.Range(0, 16).Select(_ => new object()).ToArray();

    /// <summary>
    /// Spreads batch ids over a fixed array of lock objects. Masking with int.MaxValue clears the
    /// sign bit, so the remainder is never negative: a hash of -5 becomes 2147483643, which picks
    /// index 11 of 16 locks. String hashes are randomized per process, so the mapping holds only
    /// within one run.
    /// </summary>
    private object GetBatchLock(string batchId) => syncRoots[(StringComparer.Ordinal.GetHashCode(batchId) & int.MaxValue) % syncRoots.Length];

    /// <summary>Reads every saved batch: finished ones into the history, running ones resumed.</summary>
    private void LoadPersistedState()
    {
        // Every subfolder counts as one batch, named by the folder.
        foreach (var directory in Directory.EnumerateDirectories(storageRoot))
        {
            var batchId = Path.GetFileName(directory);
            // A folder without a snapshot file is not a batch and is skipped.
            if (!File.Exists(Path.Combine(directory, OptimizationJobFileConstants.SnapshotFileName)))
                continue;
            try
            {
                var status = LoadStatusResponse(batchId);
                if (status is null)
                    continue;
                // Unfinished batches are resumed with an already completed progress source;
                // finished ones only enter the history.
                if (status.Status == nameof(BatchOptimizationStatus.Running) || status.Status == nameof(BatchOptimizationStatus.Queued))
                    StartBatchOptimization(status, new ProgressSource(Task.CompletedTask));
                else
                    SaveStatusHistory(status);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
            {
                // An unreadable batch is logged and skipped, so the other batches still restore.
                // Any other exception type stops the scan.
                logger.LogWarning(ex, "[Batch] Saved batch {BatchId} could not be restored.", batchId);
            }
        }
    }

    private void EnsureHistoryLoaded()
    {
        lock (historyLock)
        {
            if (historyLoaded)
                return;
            // Set before the scan, so the scan runs at most once for each service, even when it
            // fails partway.
            historyLoaded = true;
        }

        foreach (var directory in Directory.EnumerateDirectories(storageRoot))
        {
            try
            {
                // Each folder's history is read on its own. Only InvalidDataException and
                // ArgumentException are absorbed; any other failure ends the scan.
                LoadHistoryEntry(Path.GetFileName(directory));
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
            {
                logger.LogWarning(ex, "[Batch] History of {Directory} is unreadable.", directory);
            }
        }
    }

    private void RememberHistoryFile(BatchOptimizationHistoryEntry entry, string path)
    {
        // A later entry for the same batch id replaces the earlier one.
        lock (historyLock)
            batchRecords[entry.BatchId] = new BatchRecord(entry, path);
    }

    /// <summary>
    /// Copies only the summary fields of the status; plans and optimizations are not carried over.
    /// </summary>
    private static BatchOptimizationHistoryEntry CreateHistoryEntry(BatchOptimizationStatusResponse status) => new()
    {
        SchemaVersion = 1,
        BatchId = status.BatchId,
        BatchName = status.BatchName,
        Status = status.Status,
        StartedAt = status.StartedAt,
        CompletedAt = status.CompletedAt,
        TotalOptimizations = status.TotalOptimizations,
        CompletedOptimizations = status.CompletedOptimizations,
        SuccessfulOptimizations = status.SuccessfulOptimizations,
        FailedOptimizations = status.FailedOptimizations,
        ProgressPercent = status.ProgressPercent,
        Error = status.Error
    };

    private static void ValidateStatusForPersist(BatchOptimizationStatusResponse status, string batchId)
    {
        NameValidation.ValidateName(batchId, nameof(batchId));
        // Each plan must have one optimization status, so three plans with two optimizations
        // throw.
        if (status.Plans.Count != status.Optimizations.Count)
            throw new InvalidDataException($"Batch '{batchId}' has {status.Plans.Count} plans but {status.Optimizations.Count} optimizations.");
    }

    private static void EnsureTopLevelBatchIdMatches(BatchOptimizationStatusResponse status, string batchId)
    {
        // The id inside the snapshot must equal the folder's id, compared ordinally and
        // case-sensitively.
        if (!string.Equals(status.BatchId, batchId, StringComparison.Ordinal))
            throw new InvalidDataException($"Persisted batch snapshot '{batchId}' names batch '{status.BatchId}'.");
    }

    private string ReadSnapshotText(string path) => File.ReadAllText(path);

    private static string ReadPersistedBatchSnapshot(string path) => File.ReadAllText(path);

    /// <summary>A snapshot with a schemaVersion is the current format; one with plans but no schema is legacy.</summary>
    private static PersistedBatchSnapshotFormat DetectSnapshotFormat(string path, string batchId)
    {
        try
        {
            // The whole file is parsed. A root that is an array or a plain value is rejected, and
            // malformed JSON becomes InvalidDataException with the parse error inside.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw InvalidSnapshot(batchId);
            // TryGetProperty matches names case-sensitively, so a property named "SchemaVersion"
            // does not make a snapshot current.
            return document.RootElement.TryGetProperty("schemaVersion", out _)
                ? PersistedBatchSnapshotFormat.Current
                : PersistedBatchSnapshotFormat.LegacyPreSchema;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Batch '{batchId}' json is malformed.", ex);
        }
    }

    private static void ValidateSnapshotText(string text, string batchId)
    {
        try
        {
            // Parsed only to prove that the text is a JSON object; the document is disposed at
            // once.
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw InvalidSnapshot(batchId);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Batch '{batchId}' json is malformed.", ex);
        }
    }

    private static void ValidatePersistedBatchSnapshot(string text, string batchId) => ValidateSnapshotText(text, batchId);

    private void ReportLegacySnapshot(string batchId) =>
        logger.LogWarning("[Batch] Saved batch {BatchId} uses the legacy plan format and is not resumed.", batchId);

    private static InvalidDataException InvalidSnapshot(string context) => new($"Batch snapshot '{context}' is invalid.");

    private static void EnsureAllowedProperties(JsonElement element, string context, string[] allowed)
    {
        // Rejects anything that is not an object, and any property whose name is not in allowed,
        // compared ordinally.
        if (element.ValueKind != JsonValueKind.Object)
            throw InvalidSnapshot(context);
        foreach (var property in element.EnumerateObject())
            if (!allowed.Contains(property.Name, StringComparer.Ordinal))
                throw InvalidSnapshot(context);
    }

    private static string? ReadStringProperty(JsonElement element, string name, string context, bool optional = false)
    {
        // A missing optional property gives null, and a missing required one throws.
        if (!element.TryGetProperty(name, out var value))
            return optional ? null : throw InvalidSnapshot(context);
        if (value.ValueKind == JsonValueKind.Null && optional)
            return null;
        // A JSON null is accepted only for an optional property, and any other non-string value
        // throws: {"name": 5} throws even when the property is optional.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : throw InvalidSnapshot(context);
    }

    /// <summary>
    /// The value must be a JSON number that fits Int32, so both 3.5 and 3000000000 throw.
    /// </summary>
    private static int ReadInt32Property(JsonElement element, string name, string context) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : throw InvalidSnapshot(context);

    private static void ValidateNumberProperty(JsonElement element, string name, string context)
    {
        // Any JSON number passes here, because its range is not checked.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
            throw InvalidSnapshot(context);
    }

    private static void ValidateOptionalNumber(JsonElement element, string name, string context)
    {
        // An absent property or a null passes; only a present value of another kind throws.
        if (element.TryGetProperty(name, out var value) && value.ValueKind is not (JsonValueKind.Number or JsonValueKind.Null))
            throw InvalidSnapshot(context);
    }

    private static void ValidateBooleanProperty(JsonElement element, string name, string context)
    {
        // The property must exist and hold a literal true or false, so the string "true" throws.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw InvalidSnapshot(context);
    }

    private static void ValidateNullableElement(JsonElement element, string context)
    {
        // Undefined is the kind of a default JsonElement, so such an element is rejected.
        if (element.ValueKind == JsonValueKind.Undefined)
            throw InvalidSnapshot(context);
    }

    private static string FormatContinuationToken(BatchOptimizationHistoryEntry entry)
    {
        // Uses CompletedAt, or StartedAt when there is none, written as invariant-culture ticks so
        // the text does not change with the culture.
        var ticks = (entry.CompletedAt ?? entry.StartedAt).Ticks.ToString(CultureInfo.InvariantCulture);
        // The text "1|ticks|batchId" is encoded as UTF-8 Base64 with the '=' padding removed and
        // '+' and '/' replaced by '-' and '_', which keeps the token usable in a URL.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes("1|" + ticks + "|" + entry.BatchId))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private IDisposable EnterOperation()
    {
        // Refused once completedCount is set; otherwise the operation stays counted until its
        // scope is disposed.
        if (Volatile.Read(ref completedCount) != 0)
            throw new ObjectDisposedException(nameof(BatchOptimizationService));
        Interlocked.Increment(ref activeJobCount);
        return new OperationScope(this);
    }

    private void ExitOperation()
    {
        // The last operation to leave after that point completes disposalCompletion.
        if (Interlocked.Decrement(ref activeJobCount) == 0 && Volatile.Read(ref completedCount) != 0)
            disposalCompletion.TrySetResult();
    }

    private sealed class OperationScope(BatchOptimizationService owner) : IDisposable
    {
        private int disposed;
        public void Dispose()
        {
            // The exchange makes a second Dispose do nothing, so each scope lowers the count only
            // once.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                owner.ExitOperation();
        }
    }

    private void ObserveBackgroundTask(Task task)
    {
        pendingTasks.Add(task);
        // The continuation removes the task under syncRoot and records a faulted task's
        // AggregateException. TaskScheduler.Default keeps it off any ambient scheduler.
        _ = task.ContinueWith(finished =>
        {
            lock (syncRoot)
            {
                pendingTasks.Remove(finished);
                if (finished.Exception is not null)
                    errors.Add(finished.Exception);
            }
        }, TaskScheduler.Default);
    }

    private static void AddError(List<Exception> errors, Exception ex)
    {
        // Nested aggregates are flattened into single errors.
        if (ex is AggregateException aggregate)
            errors.AddRange(aggregate.Flatten().InnerExceptions);
        else
            errors.Add(ex);
    }

    // ---- slots and settings ----

    private const string LocalWorkerName = "local";

    /// <summary>
    /// A name counts as local when it is not a remote worker target, or when it is "local" in any
    /// letter case with surrounding spaces ignored.
    /// </summary>
    private static bool IsLocalWorkerName(string worker) =>
        !CustomerReleaseMode.IsRemoteWorkerTarget(worker) || string.Equals(worker.Trim(), LocalWorkerName, StringComparison.OrdinalIgnoreCase);

    private static string NormalizeSlotId(string slotId)
    {
        // Null, empty and blank ids throw; any other id is trimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(slotId);
        return slotId.Trim();
    }

    private static string GetBaseSlotId(string slotId)
    {
        // The base is the text before the first '#': "w1#2" gives "w1", and an id without '#' is
        // its own base.
        var hash = slotId.IndexOf('#');
        return hash < 0 ? slotId : slotId[..hash];
    }

    /// <summary>
    /// A blank RunOn falls back to ProviderCatalogLocalSlot; other values are trimmed.
    /// </summary>
    private static string GetBaseSlotKey(OptimizationRequest request) =>
        string.IsNullOrWhiteSpace(request.RunOn) ? ProviderCatalogLocalSlot : request.RunOn.Trim();

    private static string ProviderCatalogLocalSlot => Resources.ProviderCatalog.FB();

    private IReadOnlyList<WorkerSlot> GetWorkerSlots(BatchOptimizationJob job, BatchOptimizationRuntimeSettingsResponse settings)
    {
        // Filled from the settings when empty. Its callers here hold job.PersistenceGate, because
        // this may change the shared list.
        if (job.WorkerSlots.Count == 0)
            job.WorkerSlots.AddRange(BuildWorkerSlots(settings, false));
        return job.WorkerSlots;
    }

    /// <summary>The slots that may take a plan: not draining, not quarantined, whose base is not faulted.</summary>
    private IReadOnlyList<WorkerSlot> GetActiveWorkerSlots(BatchOptimizationJob job, BatchOptimizationRuntimeSettingsResponse settings)
    {
        lock (job.PersistenceGate)
        {
            // A slot is also excluded when its own id or its base is quarantined, when its base is
            // faulted, or when activeSlotKeys holds "batchId/slotId" because a worker loop is
            // using it.
            return GetWorkerSlots(job, settings)
                .Where(slot => !job.DrainingWorkerSlots.ContainsKey(slot.SlotId)
                    && !job.QuarantinedWorkerSlots.ContainsKey(slot.SlotId)
                    && !job.QuarantinedWorkerSlots.ContainsKey(slot.BaseSlotKey)
                    && !job.FaultedWorkerBaseSlots.ContainsKey(slot.BaseSlotKey)
                    && !activeSlotKeys.ContainsKey(job.BatchId + "/" + slot.SlotId))
                .ToList();
        }
    }

    /// <summary>A pinned request takes only a slot of its worker; any other takes the first free slot not rejected.</summary>
    private static WorkerSlot? SelectWorkerSlot(OptimizationRequest request, IReadOnlyList<WorkerSlot> slots, ISet<string> rejectWorkerSlots) =>
        slots.FirstOrDefault(slot => !rejectWorkerSlots.Contains(slot.BaseSlotKey)
            && (string.IsNullOrWhiteSpace(request.RunOn) || string.Equals(slot.RunOn ?? ProviderCatalogLocalSlot, request.RunOn.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The with expression copies the record and changes only RunOn.
    /// </summary>
    private static OptimizationRequest WithRunOn(OptimizationRequest request, string? runOn) => request with { RunOn = runOn };

    /// <summary>
    /// Besides HTTP, timeout and IO exceptions, a message that names a reset, forcibly closed or
    /// refused connection counts as a worker fault, matched without regard to letter case.
    /// </summary>
    private static bool IsWorkerFault(Exception ex) =>
        ex is HttpRequestException or TimeoutException or IOException || IsConnectionResetError(ex.Message);

    private static bool IsConnectionResetError(string error) =>
        error.Contains("connection reset", StringComparison.OrdinalIgnoreCase)
        || error.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase)
        || error.Contains("connection refused", StringComparison.OrdinalIgnoreCase);

    private static void RemovePendingPlan(ConcurrentQueue<BatchPlan> queue, BatchPlan item)
    {
        // A ConcurrentQueue cannot remove a given item, so the queue is drained and every other
        // plan is enqueued again in its old order. The match is by reference, not by value.
        var kept = new List<BatchPlan>();
        while (queue.TryDequeue(out var next))
            if (!ReferenceEquals(next, item))
                kept.Add(next);
        foreach (var plan in kept)
            queue.Enqueue(plan);
    }

    private static void ExcludeSlot(BatchOptimizationRuntimeSettingsResponse settings, string slotId, out bool includeLocalWorker, out List<string> workerPool)
    {
        // Computes settings without the slot's base: excluding "w2#1" from pool ["w1", "w2"]
        // leaves ["w1"], and excluding "local#0" turns IncludeLocalWorker off.
        var baseSlot = GetBaseSlotId(slotId);
        includeLocalWorker = settings.IncludeLocalWorker
            && !IsLocalWorkerName(baseSlot)
            && !string.Equals(baseSlot, ProviderCatalogLocalSlot, StringComparison.OrdinalIgnoreCase);
        workerPool = settings.WorkerPool.ToList();
        // Only the first pool entry that matches, trimmed and ignoring case, is removed.
        var index = workerPool.FindIndex(worker => string.Equals(worker.Trim(), baseSlot, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            workerPool.RemoveAt(index);
    }

    private void ValidateRuntimeSettings(BatchOptimizationRuntimeSettingsResponse settings, bool requiresRemoteWorkers)
    {
        // Accepts 1 to 64 concurrent optimizations, so 0 and 65 both throw.
        if (settings.MaxConcurrentOptimizations < 1 || settings.MaxConcurrentOptimizations > 64)
            throw new ArgumentException("MaxConcurrentOptimizations must be between 1 and 64.", nameof(settings));
        // The tier gate is asked only when remote workers are required and a gate exists, and the
        // call blocks until it answers.
        if (requiresRemoteWorkers && professionalTierGate is not null
            && !professionalTierGate.IsProfessionalAllowedAsync(CancellationToken.None).GetAwaiter().GetResult())
            throw new ProfessionalTierRequiredException("batch.optimization.workers");
        // The slots are built only for their checks: a bad worker setup throws here, and the built
        // slots are discarded.
        if (settings.DistributeAcrossWorkers)
            BuildWorkerSlots(settings, false);
    }

    private BatchOptimizationRuntimeSettingsResponse BuildRuntimeSettingsResponse(BatchOptimizationRuntimeSettingsResponse settings, bool applied, BatchOptimizationJob job) =>
        ResolveRuntimeSettings(settings, applied, job);

    private BatchOptimizationRuntimeSettingsResponse ResolveRuntimeSettings(BatchOptimizationRuntimeSettingsResponse settings, bool applied, BatchOptimizationJob job)
    {
        int slots;
        try
        {
            // Effective slots are the free slots plus this batch's busy ones, capped by the
            // setting: max 4 with one free slot and two busy slots gives 3. The prefix "batchId/"
            // selects this batch's keys.
            slots = Math.Min(settings.MaxConcurrentOptimizations, GetActiveWorkerSlots(job, settings).Count + activeSlotKeys.Keys.Count(key => key.StartsWith(job.BatchId + "/", StringComparison.Ordinal)));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // When the slot setup cannot be built, the response reports zero effective slots
            // instead of failing.
            slots = 0;
        }

        // Math.Max keeps the reported count from falling below zero.
        return settings with { BatchId = job.BatchId, Applied = applied, EffectiveWorkerSlots = Math.Max(0, slots) };
    }

    private List<BatchOptimizationWorkerSlotStatus> BuildSlotResponses(BatchOptimizationJob job) =>
        BuildWorkerSlotOverlays(job, job.GetRuntimeSettings(), []);

    private List<BatchOptimizationWorkerSlotStatus> BuildWorkerSlotOverlays(BatchOptimizationJob job, BatchOptimizationRuntimeSettingsResponse runtime, IReadOnlyList<OptimizationStatusResponse> responses)
    {
        lock (job.PersistenceGate)
        {
            return GetWorkerSlots(job, runtime).Select(slot =>
            {
                // A slot counts as running while an optimization started on it is not terminal in
                // responses. With no responses, as from BuildSlotResponses, any started entry
                // counts as running.
                var running = job.StartedWorkerSlotsById.FirstOrDefault(pair => pair.Value == slot.SlotId
                    && !responses.Any(response => response.OptimizationId == pair.Key && IsTerminalStatus(response))).Key;
                string state; string? reason = null;
                // The states take precedence in this order: quarantined, then faulted base, then
                // draining, then running or idle. The matching map's text becomes the Reason.
                if (job.QuarantinedWorkerSlots.TryGetValue(slot.SlotId, out reason) || job.QuarantinedWorkerSlots.TryGetValue(slot.BaseSlotKey, out reason))
                    state = nameof(BatchWorkerSlotState.Quarantined);
                else if (job.FaultedWorkerBaseSlots.TryGetValue(slot.BaseSlotKey, out reason))
                    state = nameof(BatchWorkerSlotState.Faulted);
                else if (job.DrainingWorkerSlots.TryGetValue(slot.SlotId, out reason))
                    state = nameof(BatchWorkerSlotState.Draining);
                else
                    state = running is null ? nameof(BatchWorkerSlotState.Idle) : nameof(BatchWorkerSlotState.Running);
                return new BatchOptimizationWorkerSlotStatus
                {
                    SlotId = slot.SlotId,
                    BaseSlotId = slot.BaseSlotKey,
                    DisplayName = slot.DisplayName,
                    RunOn = slot.RunOn,
                    State = state,
                    CurrentOptimizationId = running,
                    Reason = reason
                };
            }).ToList();
        }
    }

    // ---- events, state and snapshots ----

    private void AddEvent(BatchOptimizationJob job, string severity, string eventType, string message, string? worker, string? optimizationId, Dictionary<string, string>? details)
    {
        job.Events.Enqueue(new BatchOptimizationEventDto
        {
            Timestamp = DateTime.UtcNow,
            Severity = severity,
            EventType = eventType,
            Message = message,
            Worker = worker,
            OptimizationId = optimizationId,
            Details = details
        });
        // Drops the oldest events until no more than BufferSize remain; with a limit of 100, the
        // 101st event pushes out the first.
        while (job.Events.Count > BufferSize && job.Events.TryDequeue(out _))
        {
        }
    }

    private void RecordJobEvent(BatchOptimizationJob job, string severity, string eventType, string message, string? worker, string? optimizationId, Dictionary<string, string>? details)
    {
        AddEvent(job, severity, eventType, message, worker, optimizationId, details);
        // Called only when a log handler is set, with the batch id in front of the message.
        logMessageHandler?.Invoke(job.BatchId + ": " + message);
    }

    private void UpdateJobState(BatchOptimizationJob job, BatchOptimizationStatus? status, DateTime? completedAt, string? error)
    {
        // A null status keeps the job's own status, completion and error, and ignores the
        // completedAt and error passed in. When a status is given, the passed values are used even
        // when they are null.
        var response = PersistSnapshot(job, status ?? job.Status, status.HasValue ? completedAt : job.CompletedAt, status.HasValue ? error : job.Error);
        statusUpdated?.Invoke(response);
    }

    private BatchOptimizationStatusResponse PersistSnapshot(BatchOptimizationJob job, BatchOptimizationStatus status, DateTime? completedAt, string? error)
    {
        BatchOptimizationStatusResponse response;
        // Building and saving under the same gate writes snapshots in the order they were built,
        // so an older state never overwrites a newer one.
        lock (job.PersistenceGate)
        {
            response = BuildStatusResponse(job, status, completedAt, error);
            SaveStatusResponse(response);
        }

        return response;
    }

    private OptimizationStatusResponse? TryLoadSnapshot(string optimizationId)
    {
        // Looks first in the finished cache, then at the live optimization, and last in
        // jobStatuses.
        if (completedStatuses.TryGetValue(optimizationId, out var completed))
            return completed;
        var job = optimizationService.GetJob(optimizationId);
        return job is null ? jobStatuses.GetValueOrDefault(optimizationId) : BuildStatusFromResult(job);
    }

    /// <summary>
    /// A placeholder for an optimization with no live job: Pending, with the start time it is
    /// given.
    /// </summary>
    private static OptimizationStatusResponse BuildPlanningOptimizationResponse(string optimizationId, OptimizationRequest request, DateTime startedAt) => new()
    {
        OptimizationId = optimizationId,
        Algorithm = request.Algorithm,
        RunningOn = request.RunOn,
        Status = nameof(OptimizationJobStatus.Pending),
        StartedAt = startedAt
    };

    /// <summary>
    /// Fills in only a blank Algorithm and a null RunningOn from the request.
    /// </summary>
    private static OptimizationStatusResponse MergeSnapshot(OptimizationStatusResponse snapshot, OptimizationRequest request) =>
        snapshot with { Algorithm = string.IsNullOrEmpty(snapshot.Algorithm) ? request.Algorithm : snapshot.Algorithm, RunningOn = snapshot.RunningOn ?? request.RunOn };

    private static bool IsTerminalStatus(OptimizationStatusResponse response) => IsTerminal(response.Status);

    /// <summary>
    /// A status that parses as no OptimizationJobStatus is not terminal.
    /// </summary>
    private static bool IsTerminal(string status) =>
        Enum.TryParse<OptimizationJobStatus>(status, out var parsed) && IsTerminal(parsed);

    /// <summary>
    /// Both Completed and Succeeded count as terminal, because BuildStatusFromResult reports
    /// Completed as Succeeded.
    /// </summary>
    private static bool IsTerminal(OptimizationJobStatus status) =>
        status is OptimizationJobStatus.Completed or OptimizationJobStatus.Succeeded or OptimizationJobStatus.Failed or OptimizationJobStatus.Cancelled;

    private static OptimizationStatusResponse ForceTerminalStatus(OptimizationStatusResponse response, OptimizationJobStatus status, DateTime completedAt, string? error) =>
        response with { Status = status.ToString(), CompletedAt = completedAt, Error = error };

    private static OptimizationStatusResponse BuildTerminalResponse(OptimizationStatusResponse response, OptimizationJobStatus status, DateTime completedAt, string? error) =>
        ForceTerminalStatus(response, status, completedAt, error);

    private static OptimizationStatusResponse CopyStatusResponse(OptimizationStatusResponse response) => response with { };

    private OptimizationJob? GetOptimizationResult(string optimizationId) => optimizationService.GetJob(optimizationId);

    /// <summary>An optimization that completed counts as Succeeded in the batch.</summary>
    private static OptimizationStatusResponse BuildStatusFromResult(OptimizationJob job) => new()
    {
        OptimizationId = job.Id,
        Algorithm = job.Request.Algorithm,
        RunningOn = job.RunningOn ?? job.Request.RunOn,
        Status = (job.Status == OptimizationJobStatus.Completed ? OptimizationJobStatus.Succeeded : job.Status).ToString(),
        CompletedBacktests = job.CompletedBacktests,
        Error = job.Error,
        StartedAt = job.StartedAt,
        CompletedAt = job.CompletedAt,
        BestMetricValue = job.BestMetricValue,
        BestBacktestId = job.BestBacktestId
    };

    /// <summary>
    /// Two requests are equal when their JSON, with RunOn cleared, is identical, so requests that
    /// differ only in where they run match.
    /// </summary>
    private static bool RequestsMatch(OptimizationRequest left, OptimizationRequest right) =>
        string.Equals(JsonSerializer.Serialize(left with { RunOn = null }), JsonSerializer.Serialize(right with { RunOn = null }), StringComparison.Ordinal);

    /// <summary>
    /// A JSON round trip gives a copy that shares no objects with the original; a null runOn keeps
    /// the original RunOn.
    /// </summary>
    private static OptimizationRequest DeepCopyOptimizationRequest(OptimizationRequest request, string? runOn) =>
        JsonSerializer.Deserialize<OptimizationRequest>(JsonSerializer.Serialize(request))! with { RunOn = runOn ?? request.RunOn };

    private static OptimizationRequest CreateIterationRequest(OptimizationRequest request, string? runOn) => DeepCopyOptimizationRequest(request, runOn);

    /// <summary>
    /// The checkpoint is never earlier than startedAt.
    /// </summary>
    private static DateTime CalculateCheckpointTime(DateTime now, DateTime startedAt) => now < startedAt ? startedAt : now;

    private static BatchOptimizationPlanState CloneCopy(BatchPlan plan) => plan.ToState();

    /// <summary>
    /// An unselected optimization loses its metric.
    /// </summary>
    private static OptimizationStatusResponse ApplyHistogramConditioning(OptimizationStatusResponse optimization, bool selected) =>
        selected ? optimization : optimization with { BestMetricValue = null };

    /// <summary>
    /// An optimization is selected by default only when its metric is a finite number; null, NaN
    /// and infinities are not.
    /// </summary>
    private static bool ResolveDefaultSelected(OptimizationStatusResponse optimization) =>
        optimization.BestMetricValue is double value && double.IsFinite(value);

    /// <summary>Succeeded optimizations, best metric first.</summary>
    private static List<BatchOptimizationLeaderboardEntry> BuildLeaderboard(IReadOnlyList<OptimizationStatusResponse> responses) =>
        responses
            .Where(response => response.Status == nameof(OptimizationJobStatus.Succeeded) && response.BestMetricValue.HasValue)
            .OrderByDescending(response => response.BestMetricValue)
            .Select((response, index) => new BatchOptimizationLeaderboardEntry
            {
                Rank = index + 1,
                OptimizationId = response.OptimizationId,
                Algorithm = response.Algorithm,
                Status = response.Status,
                Worker = response.RunningOn,
                BacktestId = response.BestBacktestId,
                TargetMetricValue = response.BestMetricValue
            })
            .ToList();

    // ---- the run core ----

    /// <summary>
    /// Runs a batch's pending plans, as many at once as its runtime settings allow, each through
    /// OptimizationService; waits for the optimizations the restore found still running; then
    /// records the batch's end.
    /// </summary>
    private async Task RunBatchAsync(BatchOptimizationJob job)
    {
        var token = job.CancellationToken;
        try
        {
            // When the settings ask for it, remote data is synced before any plan starts.
            if (job.GetRuntimeSettings().SyncRemoteDataBeforeStart)
                await EnqueueAsync(job).ConfigureAwait(false);

            // Optimizations already recorded as running on a slot, such as those a restore found,
            // each get their own wait, so their ends are counted too.
            var progressSources = job.StartedWorkerSlotsById.Keys
                .ToDictionary(id => id, id => new ProgressSource(WaitForOptimizationAsync(job, id, token)), StringComparer.Ordinal);
            // The worker count is read once at start: with MaxConcurrentOptimizations 3, three
            // loops share the pending queue.
            var workers = Enumerable.Range(0, job.GetRuntimeSettings().MaxConcurrentOptimizations)
                .Select(_ => new BatchWorker(Task.Run(() => RunWorkerAsync(job, token), CancellationToken.None)))
                .ToList();
            await AwaitWorkersAsync(workers, progressSources).ConfigureAwait(false);

            // A graceful stop leaves the batch Running in its snapshot, for the restore at the next start.
            if (job.IsGracefulStop)
            {
                // Saved as Running with no completion time and no error, so the next start resumes
                // it.
                PersistSnapshot(job, BatchOptimizationStatus.Running, null, null);
                return;
            }

            var responses = BuildStatusResponse(job, null, null, null).Optimizations;
            var succeeded = responses.Count(response => response.Status == nameof(OptimizationJobStatus.Succeeded));
            job.CompletedAt = DateTime.UtcNow;
            // Example: five optimizations with three succeeded give PartiallyCompleted. A cancel
            // with all five succeeded still gives Completed, and none succeeded gives Failed, or
            // Cancelled after a cancel. An empty batch counts as Completed.
            if (job.IsCancellationRequested && succeeded < responses.Count)
                job.Status = BatchOptimizationStatus.Cancelled;
            else if (succeeded == responses.Count)
                job.Status = BatchOptimizationStatus.Completed;
            else if (succeeded > 0)
                job.Status = BatchOptimizationStatus.PartiallyCompleted;
            else
            {
                job.Status = job.IsCancellationRequested ? BatchOptimizationStatus.Cancelled : BatchOptimizationStatus.Failed;
                // An error set earlier is kept, and a Cancelled batch without one gets no error.
                job.Error ??= job.Status == BatchOptimizationStatus.Failed ? "No optimization of the batch succeeded." : null;
            }

            RecordJobEvent(job, "info", "batch_finished", "Batch " + job.Status + ".", null, null, null);
            // The final snapshot is saved first, and that same response feeds both statusUpdated
            // and the history entry.
            var final = PersistSnapshot(job, job.Status, job.CompletedAt, job.Error);
            statusUpdated?.Invoke(final);
            historyEntryAdded?.Invoke(CreateHistoryEntry(final));
            // The terminal broadcast is optional.
            if (terminalBroadcast is not null)
                await terminalBroadcast(job).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[Batch] Batch {BatchId} failed.", job.BatchId);
            // Any failure marks the batch Failed with the exception's message.
            job.Status = BatchOptimizationStatus.Failed;
            job.Error = ex.Message;
            job.CompletedAt = DateTime.UtcNow;
            // A failed save is logged and not rethrown, so the finally block still releases the
            // job.
            try { PersistSnapshot(job, job.Status, job.CompletedAt, job.Error); } catch (Exception persist) { logger.LogError(persist, "[Batch] Batch {BatchId} snapshot failed.", job.BatchId); }
        }
        finally
        {
            // Runs on every path, including a graceful stop, so waiters on the job are always
            // released.
            job.DetachProgressReporter();
            job.Complete();
        }
    }

    private async Task RunWorkerAsync(BatchOptimizationJob job, CancellationToken token)
    {
        // Holds the worker bases this loop has rejected, ignoring case; TryTakeWorker receives the
        // set on each pass.
        var rejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The loop ends when the batch is cancelled or when no plan and slot can be taken.
        while (!token.IsCancellationRequested
            && TryTakeWorker(job, job.PendingPlans, rejected, out var item, out var request, out var slot))
        {
            // A plan without a slot is keyed to the local slot.
            var slotKey = job.BatchId + "/" + (slot?.SlotId ?? ProviderCatalogLocalSlot);
            // Marks the slot as busy, so GetActiveWorkerSlots skips it for the other loops.
            activeSlotKeys.TryAdd(slotKey, 0);
            try
            {
                await RunPlanAsync(job, item, request, slot, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (HandleWorkerFault(job, item, request, slot, ex))
            {
                // Reached only when HandleWorkerFault returns true. The filter runs before the
                // finally block, so it still sees the slot as busy; when it returns false, the
                // exception ends this loop.
                job.PendingPlans.Enqueue(item);
            }
            finally
            {
                // Frees the slot on every path.
                activeSlotKeys.TryRemove(slotKey, out _);
            }
        }
    }

    private async Task RunPlanAsync(BatchOptimizationJob job, BatchPlan item, OptimizationRequest request, WorkerSlot? slot, CancellationToken token)
    {
        // Data is synced only for a slot with a RunOn, when a client can be created and the
        // setting is on. The client is disposed after the sync.
        if (slot?.RunOn is { } workerName && remoteWorkerClientFactory?.CreateClient(workerName) is { } worker && job.GetRuntimeSettings().SyncRemoteDataBeforeStart)
        {
            using (worker)
                await SyncWorkerDataAsync(request, token, worker, job).ConfigureAwait(false);
        }

        // Example: for batch "b1" and plan "p3", attempt 0 gives "b1--p3" and attempt 2 gives
        // "b1--p3-2", so a retried plan never reuses an earlier optimization id.
        var optimizationId = job.BatchId + OptimizationJobFileConstants.PlanOptimizationIdSeparator + item.PlanId
            + (item.Attempt == 0 ? string.Empty : "-" + item.Attempt.ToString(CultureInfo.InvariantCulture));
        // All bookkeeping is recorded before the start, so the snapshot saved next already shows
        // the plan as started on its slot.
        item.AssignWorker(slot, request);
        item.CurrentOptimizationId = optimizationId;
        job.TrackOptimization(optimizationId);
        job.StartedOptimizations[optimizationId] = true;
        job.OptimizationRequestsById[optimizationId] = request;
        job.OptimizationPlansById[optimizationId] = item;
        if (slot is not null)
            job.StartedWorkerSlotsById[optimizationId] = slot.SlotId;
        // Counted atomically, because several loops start plans at the same time.
        Interlocked.Increment(ref job.StartedOptimizationsCount);
        RecordJobEvent(job, "info", "optimization_started", request.Algorithm + " started.", slot?.DisplayName, optimizationId, null);
        UpdateJobState(job, null, null, null);

        // The optimization starts only after the snapshot is saved.
        optimizationService.StartOptimization(request, optimizationId);
        await WaitForOptimizationAsync(job, optimizationId, token).ConfigureAwait(false);
    }

    private async Task WaitForOptimizationAsync(BatchOptimizationJob job, string optimizationId, CancellationToken token)
    {
        OptimizationJob? finished;
        try
        {
            finished = await optimizationService.WaitForTerminalStateAsync(optimizationId, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the optimization is asked to stop and its current job is read back;
            // that job may not be terminal yet.
            optimizationService.GetJob(optimizationId)?.TryRequestCancel();
            finished = optimizationService.GetJob(optimizationId);
        }

        // When no job exists at all, the result is a Failed placeholder built from the request
        // recorded at start.
        var status = finished is null
            ? BuildTerminalResponse(BuildPlanningOptimizationResponse(optimizationId, job.OptimizationRequestsById[optimizationId], job.StartedAt), OptimizationJobStatus.Failed, DateTime.UtcNow, "Optimization was interrupted and could not be recovered.")
            : BuildStatusFromResult(finished);
        // Only terminal results enter the finished cache, which TryLoadSnapshot reads first.
        if (IsTerminalStatus(status))
            completedStatuses[optimizationId] = status;
        // The slot no longer counts as running this optimization.
        job.StartedWorkerSlotsById.TryRemove(optimizationId, out _);
        // Only a Failed status raises the failed count; Cancelled counts as processed but not as
        // failed.
        job.MarkProcessed(status.Status == nameof(OptimizationJobStatus.Failed));
        Interlocked.Increment(ref completionCount);
        RecordJobEvent(job, status.Status == nameof(OptimizationJobStatus.Failed) ? "error" : "info", "optimization_finished",
            status.Algorithm + " " + status.Status + ".", status.RunningOn, optimizationId, status.Error is null ? null : new() { ["error"] = status.Error });
        UpdateJobState(job, null, null, null);
        await BroadcastJobProgressAsync(job.Plans.Count, job).ConfigureAwait(false);
    }

    // ---- nested types ----

    private sealed record BatchRecord(BatchOptimizationHistoryEntry Entry, string Path);

    private sealed record ContinuationToken(long Ticks, string BatchId)
    {
        /// <summary>
        /// The ticks are read as UTC.
        /// </summary>
        public DateTime CompletedAt => new(Ticks, DateTimeKind.Utc);
    }

    private sealed record BatchWorker(Task Task);

    /// <summary>
    /// Wraps a task; Dispose does nothing.
    /// </summary>
    private sealed class ProgressSource(Task task) : IDisposable
    {
        public Task Task { get; } = task;
        public void Dispose()
        {
        }
    }

    /// <summary>Syncs the data of a batch's plans to each remote worker once, before the plans start.</summary>
    private sealed class PlanFetchContext
    {
        /// <summary>
        /// Set by the creator before use.
        /// </summary>
        public BatchOptimizationService Service = null!;
        public BatchOptimizationJob Job = null!;

        /// <summary>
        /// False when there is no client factory or when it reports the worker as unavailable.
        /// </summary>
        public bool ShouldFetch(string workerName) =>
            Service.remoteWorkerClientFactory?.IsWorkerAvailable(workerName) == true;

        public async Task<string?> FetchAsync(string workerName)
        {
            using var worker = Service.remoteWorkerClientFactory!.CreateClient(workerName);
            // With no client, nothing is fetched and null is returned.
            if (worker is null)
                return null;
            try
            {
                // Syncs every plan whose effective RunOn is this worker, one after another, using
                // the batch's token.
                foreach (var plan in Job.Plans.Where(plan => string.Equals(DelegateCache.DelegateHolder.SelectPlanKey(plan), workerName, StringComparison.Ordinal)))
                    await Service.SyncWorkerDataAsync(plan.GetEffectiveRequest(), Job.CancellationToken, worker, Job).ConfigureAwait(false);
                // The worker name is returned only when every sync succeeded.
                return workerName;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed sync is logged and reported as null, while a cancellation still
                // propagates.
                Service.logger.LogWarning(ex, "[Batch] Data sync to {Worker} failed.", workerName);
                return null;
            }
        }
    }

    private static class DelegateCache
    {
        public static class DelegateHolder
        {
            /// <summary>
            /// A plan keyed to a remote worker yields its trimmed RunOn, and a local plan yields
            /// null.
            /// </summary>
            public static string? SelectPlanKey(BatchPlan plan) =>
                CustomerReleaseMode.IsRemoteWorkerTarget(plan.GetEffectiveRequest().RunOn) ? plan.GetEffectiveRequest().RunOn!.Trim() : null;
            public static bool HasPlanKey(string? key) => key is not null;
            public static bool HasResult(string? key) => key is not null;
            public static string SortKey(string key) => key;
        }
    }
}

/// <summary>
/// DetectSnapshotFormat chooses the value from whether schemaVersion is present.
/// </summary>
internal enum PersistedBatchSnapshotFormat
{
    Current,
    LegacyPreSchema
}

internal static class OptimizationJobFileConstants
{
    /// <summary>
    /// The snapshot file a batch folder must hold for the restore to read it.
    /// </summary>
    public const string SnapshotFileName = "status.json";
    /// <summary>
    /// Separates the batch id from the plan id in an optimization id.
    /// </summary>
    public const string PlanOptimizationIdSeparator = "--";
}

/// <summary>The history file of a batch could not be written after its snapshot was.</summary>
public sealed class BatchPersistenceException(string batchId, Exception inner)
    : IOException($"Batch '{batchId}' history could not be persisted.", inner);

/// <summary>A one-item read-only list.</summary>
internal sealed class ReadOnlySingleList<T>(T item) : IReadOnlyList<T>
{
    /// <summary>
    /// Only index 0 is valid; any other index throws ArgumentOutOfRangeException.
    /// </summary>
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));
    public int Count => 1;
    public IEnumerator<T> GetEnumerator() { yield return item; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>One plan of a batch: its original and effective request, where it runs and its retries.</summary>
public sealed class BatchPlan(int order, string planId, OptimizationRequest request, OptimizationRequest effectiveRequest)
{
    private OptimizationRequest effective = effectiveRequest;
    /// <summary>
    /// Counts reassignments and doubles as the plan's attempt number.
    /// </summary>
    private int reassignments;
    private int requeues;
    private bool retryExhausted;
    /// <summary>
    /// Holds the optimization ids that a reassignment replaced.
    /// </summary>
    private List<string> superseded = new();

    public int Order { get; } = order;
    public string PlanId { get; } = planId;
    /// <summary>
    /// The request as first planned; the effective request may have a different RunOn after
    /// AssignWorker.
    /// </summary>
    public OptimizationRequest Request { get; } = request;
    public string? CurrentOptimizationId { get; set; }
    public string? WorkerSlotId { get; private set; }
    public int Attempt => reassignments;

    public OptimizationRequest GetRequest() => effective;
    /// <summary>
    /// Both getters return the effective request.
    /// </summary>
    public OptimizationRequest GetEffectiveRequest() => effective;

    /// <summary>
    /// Overwrites the plan's retry and assignment state with saved values and copies the superseded
    /// ids.
    /// </summary>
    public void RestoreState(string? currentOptimizationId, string? workerSlotId, int retryCount, bool exhausted, IEnumerable<string> supersededIds)
    {
        CurrentOptimizationId = currentOptimizationId;
        WorkerSlotId = workerSlotId;
        reassignments = retryCount;
        retryExhausted = exhausted;
        superseded = supersededIds.ToList();
    }

    /// <summary>Counts one more reassignment; false once the limit is reached.</summary>
    public bool TryCountReassignment(int max, out int count)
    {
        // Example with max 3: at 1 reassignment the call returns true with count 2, moves the
        // current optimization id to superseded and clears it. At 3 it returns false and marks
        // retries as exhausted.
        lock (this)
        {
            if (reassignments >= max)
            {
                retryExhausted = true;
                count = reassignments;
                return false;
            }

            count = ++reassignments;
            requeues++;
            if (CurrentOptimizationId is not null)
                superseded.Add(CurrentOptimizationId);
            CurrentOptimizationId = null;
            return true;
        }
    }

    public void AssignWorker(WorkerSlot? slot, OptimizationRequest request)
    {
        WorkerSlotId = slot?.SlotId;
        // The given request becomes the effective one, and a null slot clears WorkerSlotId.
        effective = request;
    }

    /// <summary>
    /// The superseded list is copied, so the state does not change with later retries.
    /// </summary>
    public BatchOptimizationPlanState ToState() => new()
    {
        Index = Order,
        PlanId = PlanId,
        Request = Request,
        EffectiveRunOn = effective.RunOn,
        CurrentOptimizationId = CurrentOptimizationId,
        WorkerSlotId = WorkerSlotId,
        InfrastructureRetryCount = reassignments,
        InfrastructureRetryExhausted = retryExhausted,
        SupersededOptimizationIds = superseded.ToList(),
        RequeueCount = requeues,
        ExhaustionReason = retryExhausted ? "Infrastructure retries exhausted." : null
    };
}

/// <summary>A place a batch runs one optimization at a time: the local API or a remote worker.</summary>
public sealed class WorkerSlot(string baseSlotKey, string displayName, string? runOn)
{
    public string BaseSlotKey { get; } = baseSlotKey;
    public string DisplayName { get; } = displayName;
    public string? RunOn { get; } = runOn;
    /// <summary>
    /// Defaults to the base key; a slot id such as "w1#2" differs from its base "w1".
    /// </summary>
    public string SlotKey { get; init; } = baseSlotKey;
    /// <summary>
    /// SlotId is simply SlotKey.
    /// </summary>
    public string SlotId => SlotKey;

    /// <summary>
    /// Rebuilds a slot from its reported status and keeps the slot id separate from its base.
    /// </summary>
    public static WorkerSlot FromStatus(BatchOptimizationWorkerSlotStatus status) =>
        new(status.BaseSlotId, status.DisplayName, status.RunOn) { SlotKey = status.SlotId };
}
