/*
 * Manages batch optimization jobs: it keeps live jobs in concurrent dictionaries, serves completed
 * batches as paged history from `batchRecords`, and lets callers drain, remove, quarantine or
 * return the worker slots of a running job. The constructor checks its dependencies, creates the
 * storage folders and then loads persisted state, so every public call sees history that is
 * already on disk. Each slot operation follows the same path. It runs inside an `EnterOperation`
 * scope, looks up the job by batch id, normalizes the slot id and changes the job's slot maps or
 * runtime settings. It then records a job event, refreshes the job state with `UpdateJobState`,
 * and returns the new runtime settings with the current slot list.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Core.Configuration;
using App.Conversion;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using ProviderCatalog = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services;

public sealed partial class BatchOptimizationService : IDisposable, IAsyncDisposable
{
    private const int MaxRetryCount = 3;
    /// <summary>
    /// Upper bound for `pageSize` in `GetHistoryPage`, where any value above it, or any value of
    /// zero or below, throws.
    /// </summary>
    private const int MaxPageSize = 200;
    private const int QueueCapacity = 256;
    private const int BufferSize = 512;
    private const string BatchFileName = "batch.json";
    internal const string HistoryFileName = "history.json";
    internal const string ExecutionFilePrefix = "batch-optimization-execution-";

    private readonly OptimizationService optimizationService;
    private readonly OptimizationResultSerializer resultSerializer;
    private readonly RemoteWorkerClientFactory? remoteWorkerClientFactory;
    private readonly IRemoteJobTracker? remoteJobTracker;
    private readonly HistoricalDataSyncService? historicalDataSyncService;
    private readonly WebSocketHandler? webSocketHandler;
    private readonly Func<BatchOptimizationJob, Task>? terminalBroadcast;
    private readonly IProfessionalTierGate? professionalTierGate;
    private readonly ILogger<BatchOptimizationService> logger;
    private readonly string storageRoot;
    private readonly string executionsFolder;
    private readonly TimeSpan cancellationReconciliationTimeout;
    /// <summary>
    /// Guards reads of `batchRecords`, so a history page is built from a consistent snapshot.
    /// </summary>
    private readonly object historyLock = new();
    private readonly object[] syncRoots = CreateHistoryFileGates();
    /// <summary>
    /// History records keyed by batch id with ordinal comparison; the `Entry` of each record is
    /// what `GetHistoryPage` sorts and pages.
    /// </summary>
    private readonly Dictionary<string, BatchRecord> batchRecords = new(StringComparer.Ordinal);
    private readonly object syncRoot = new();
    private readonly HashSet<Task> pendingTasks = [];
    private readonly List<Exception> errors = [];
    private readonly CancellationTokenSource cancellationSource = new();
    private readonly TaskCompletionSource disposalCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Live jobs by batch id. The slot operations return null when a batch id is not here, rather
    /// than throwing.
    /// </summary>
    private readonly ConcurrentDictionary<string, BatchOptimizationJob> jobs = new();
    private readonly ConcurrentDictionary<string, OptimizationStatusResponse> jobStatuses = new();
    private readonly ConcurrentDictionary<string, OptimizationStatusResponse> completedStatuses = new();
    private readonly ConcurrentDictionary<string, byte> activeSlotKeys = new(StringComparer.Ordinal);
    private Task? backgroundTask;
    private int ownerThreadId;
    private int activeJobCount;
    private int completedCount;
    private Action<BatchOptimizationStatusResponse>? statusUpdated;
    private Action<BatchOptimizationHistoryEntry>? historyEntryAdded;
    private Action<string>? logMessageHandler;
    private int disposeFlag;
    private int completionCount;
    private int faultCount;

    public BatchOptimizationService(
        OptimizationService optimizationService,
        OptimizationResultSerializer optimizationResultSerializer,
        string resultsFolder,
        ILogger<BatchOptimizationService> logger,
        WebSocketHandler? webSocketHandler = null,
        RemoteWorkerClientFactory? remoteWorkerClientFactory = null,
        IRemoteJobTracker? remoteJobTracker = null,
        HistoricalDataSyncService? historicalDataSyncService = null,
        TimeSpan? cancellationReconciliationTimeout = null,
        Func<BatchOptimizationJob, Task>? terminalBroadcastAsync = null,
        IProfessionalTierGate? professionalTierGate = null)
    {
        this.optimizationService = optimizationService ?? throw new ArgumentNullException(nameof(optimizationService));
        resultSerializer = optimizationResultSerializer ?? throw new ArgumentNullException(nameof(optimizationResultSerializer));
        ArgumentException.ThrowIfNullOrWhiteSpace(resultsFolder);
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.webSocketHandler = webSocketHandler;
        terminalBroadcast = terminalBroadcastAsync;
        this.professionalTierGate = professionalTierGate;
        this.remoteWorkerClientFactory = remoteWorkerClientFactory;
        this.remoteJobTracker = remoteJobTracker;
        this.historicalDataSyncService = historicalDataSyncService;
        // A null timeout falls back to `DefaultCancellationReconciliationTimeout`, and the check
        // below rejects zero or negative values, including ones passed explicitly.
        this.cancellationReconciliationTimeout = cancellationReconciliationTimeout ?? DefaultCancellationReconciliationTimeout;
        if (this.cancellationReconciliationTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(cancellationReconciliationTimeout), "The cancellation reconciliation timeout must be greater than zero.");
        // Both folder paths are built from `resultsFolder` plus `ProviderCatalog` segments, and
        // both are created up front. `Directory.CreateDirectory` does nothing if a folder already
        // exists.
        storageRoot = Path.Combine(resultsFolder, ProviderCatalog.hk());
        executionsFolder = Path.Combine(resultsFolder, ProviderCatalog.hu(), ProviderCatalog.hk());
        Directory.CreateDirectory(storageRoot);
        Directory.CreateDirectory(executionsFolder);
        // Runs last, after every field and folder is ready, because loading persisted state
        // depends on them.
        LoadPersistedState();
    }

    public BatchOptimizationHistoryPageResponse GetHistoryPage(string? cursor = null, int pageSize = 100)
    {
        if (pageSize <= 0 || pageSize > MaxPageSize)
            throw new ArgumentOutOfRangeException(ProviderCatalog.hV(), $"{ProviderCatalog.hv()}{MaxPageSize}{ProviderCatalog.Bc()}");

        // A null or blank cursor means the first page. Any other cursor is parsed before history
        // is touched.
        ContinuationToken? token = string.IsNullOrWhiteSpace(cursor) ? null : ParseContinuationToken(cursor);
        EnsureHistoryLoaded();

        List<BatchOptimizationHistoryEntry> entries;
        lock (historyLock)
        {
            // Copies the entries out under the lock and sorts them newest first, with ties broken
            // by ordinal `BatchId`. The cursor filter below depends on exactly this order.
            entries = batchRecords.Values
                .Select(record => record.Entry)
                .OrderByDescending(entry => entry.CompletedAt)
                .ThenBy(entry => entry.BatchId, StringComparer.Ordinal)
                .ToList();
        }

        IEnumerable<BatchOptimizationHistoryEntry> remaining = entries;
        if (token != null)
        {
            // Keyset filter that keeps only entries strictly after the cursor in sort order. For a
            // token of (10:00, "b"), entries at 10:00 with id "c" are kept, "a" and "b" at 10:00
            // are dropped, and any entry at 09:59 is kept.
            remaining = remaining.Where(entry =>
                entry.CompletedAt < token.CompletedAt
                || (entry.CompletedAt == token.CompletedAt && string.CompareOrdinal(entry.BatchId, token.BatchId) > 0));
        }

        // Takes one entry more than requested to learn whether another page exists. For example,
        // with `pageSize` 100 and 150 remaining entries, 101 are taken, `hasMore` is true, the
        // extra entry is dropped, and `NextCursor` is built from entry 100.
        List<BatchOptimizationHistoryEntry> page = remaining.Take(pageSize + 1).ToList();
        bool hasMore = page.Count > pageSize;
        if (hasMore)
            page.RemoveAt(page.Count - 1);

        // `Cursor` echoes the caller's input, and `TotalBatches` counts every history entry, not
        // just those after the cursor.
        return new BatchOptimizationHistoryPageResponse
        {
            SchemaVersion = 1,
            Cursor = cursor,
            NextCursor = hasMore ? FormatContinuationToken(page[page.Count - 1]) : null,
            PageSize = pageSize,
            TotalBatches = entries.Count,
            Items = page
        };
    }

    public BatchWorkerSlotOperationResponse? RemoveWorkerSlot(string batchId, string slotId, BatchWorkerSlotRemoveRequest request)
    {
        using (EnterOperation())
        {
            if (!jobs.TryGetValue(batchId, out var job))
                return null;

            string normalizedSlotId = NormalizeSlotId(slotId);
            // Drain only marks the slot with a reason and leaves the runtime settings unchanged,
            // which is why the response is built with `false` here but `true` after an actual
            // removal.
            if (request.Mode == BatchWorkerSlotRemoveMode.Drain)
            {
                job.DrainingWorkerSlots[normalizedSlotId] = request.Reason ?? ProviderCatalog.IB();
                RecordJobEvent(job, ProviderCatalog.Ib(), ProviderCatalog.IC(), ProviderCatalog.Ic() + normalizedSlotId + ProviderCatalog.ID(), GetBaseSlotId(normalizedSlotId), null, null);
                UpdateJobState(job, null, null, null);
                return new BatchWorkerSlotOperationResponse
                {
                    BatchId = batchId,
                    SlotId = normalizedSlotId,
                    Operation = ProviderCatalog.Id(),
                    Applied = true,
                    Message = ProviderCatalog.Ic() + normalizedSlotId + ProviderCatalog.IE(),
                    RuntimeSettings = BuildRuntimeSettingsResponse(job.GetRuntimeSettings(), false, job),
                    Slots = BuildSlotResponses(job)
                };
            }

            BatchOptimizationRuntimeSettingsResponse updatedSettings;
            // Removal reads the settings, applies the update and drops the slot from `WorkerSlots`
            // under the job's `PersistenceGate`, so these steps happen as one unit.
            lock (job.PersistenceGate)
            {
                BatchOptimizationRuntimeSettingsResponse settings = job.GetRuntimeSettings();
                // The slot must be among the job's current slots; an unknown id throws
                // `ArgumentException` before anything changes.
                WorkerSlot slot = GetWorkerSlots(job, settings)
                    .FirstOrDefault(candidate => string.Equals(candidate.SlotId, normalizedSlotId, StringComparison.Ordinal))
                    ?? throw new ArgumentException(ProviderCatalog.Ie() + normalizedSlotId + ProviderCatalog.IF(), ProviderCatalog.If());
                ExcludeSlot(settings, normalizedSlotId, out bool includeLocalWorker, out List<string> workerPool);
                // True only when the pool had entries before and none are left. If the local
                // worker is also excluded, no worker would remain, so the removal throws.
                bool removedLastPoolWorker = settings.WorkerPool.Count > 0 && workerPool.Count == 0;
                if (removedLastPoolWorker && !includeLocalWorker)
                    throw new InvalidOperationException(ProviderCatalog.IG());
                // Distribution is switched off once the last pool worker is gone, leaving only the
                // local worker.
                bool distributeAcrossWorkers = settings.DistributeAcrossWorkers && !removedLastPoolWorker;
                // Computed from the settings as they were before the removal, then handed to the
                // validation callback of `UpdateRuntimeSettings`.
                var requiresRemoteWorkers = CustomerReleaseMode.RequiresRemoteWorkersForBatch(settings.DistributeAcrossWorkers, settings.WorkerPool, null);
                BatchOptimizationRuntimeSettingsResponse applied = job.UpdateRuntimeSettings(
                    new BatchOptimizationRuntimeUpdateRequest
                    {
                        MaxConcurrentOptimizations = Math.Max(1, settings.MaxConcurrentOptimizations - 1),
                        DistributeAcrossWorkers = distributeAcrossWorkers,
                        IncludeLocalWorker = includeLocalWorker,
                        WorkerPool = workerPool
                    },
                    current => ValidateRuntimeSettings(current, requiresRemoteWorkers));
                // Reached only if `UpdateRuntimeSettings` returns without throwing; a failed
                // validation leaves `WorkerSlots` as it was.
                job.WorkerSlots.Remove(slot);
                updatedSettings = BuildRuntimeSettingsResponse(applied, true, job);
            }

            // The state refresh and the event are recorded after the gate is released, not while
            // it is held.
            UpdateJobState(job, null, null, null);
            RecordJobEvent(job, ProviderCatalog.Ib(), ProviderCatalog.Ig(), ProviderCatalog.Ic() + normalizedSlotId + ProviderCatalog.IH(), GetBaseSlotId(normalizedSlotId), null, null);
            return new BatchWorkerSlotOperationResponse
            {
                BatchId = batchId,
                SlotId = normalizedSlotId,
                Operation = ProviderCatalog.Ih(),
                Applied = true,
                Message = ProviderCatalog.Ic() + normalizedSlotId + ProviderCatalog.II(),
                RuntimeSettings = updatedSettings,
                Slots = BuildSlotResponses(job)
            };
        }
    }

    public BatchWorkerSlotOperationResponse? QuarantineWorkerSlot(string batchId, string slotId, BatchWorkerSlotQuarantineRequest request)
    {
        using (EnterOperation())
        {
            if (!jobs.TryGetValue(batchId, out var job))
                return null;

            string normalizedSlotId = NormalizeSlotId(slotId);
            // A blank reason is replaced by a default message; any other reason is trimmed.
            string reason = string.IsNullOrWhiteSpace(request.Reason) ? ProviderCatalog.Ii() : request.Reason.Trim();
            // The indexer overwrites any earlier quarantine reason for the same slot, so
            // quarantining twice keeps only the latest reason.
            job.QuarantinedWorkerSlots[normalizedSlotId] = reason;
            RecordJobEvent(job, ProviderCatalog.IJ(), ProviderCatalog.Ij(), ProviderCatalog.Ic() + normalizedSlotId + ProviderCatalog.IK() + reason, GetBaseSlotId(normalizedSlotId), null, null);
            UpdateJobState(job, null, null, null);
            return new BatchWorkerSlotOperationResponse
            {
                BatchId = batchId,
                SlotId = normalizedSlotId,
                Operation = ProviderCatalog.Ik(),
                Applied = true,
                Message = ProviderCatalog.Ic() + normalizedSlotId + ProviderCatalog.IL(),
                RuntimeSettings = BuildRuntimeSettingsResponse(job.GetRuntimeSettings(), false, job),
                Slots = BuildSlotResponses(job)
            };
        }
    }

    public BatchWorkerSlotOperationResponse? ReturnWorkerSlotToService(string batchId, string slotId)
    {
        using (EnterOperation())
        {
            if (!jobs.TryGetValue(batchId, out var job))
                return null;

            string normalizedSlotId = NormalizeSlotId(slotId);
            string baseSlotId = GetBaseSlotId(normalizedSlotId);
            // Quarantine is cleared under both the full and the base slot id, draining under the
            // full id only, and the fault mark under the base id. `TryRemove` ignores missing
            // keys, so returning a slot that is already in service still succeeds.
            job.QuarantinedWorkerSlots.TryRemove(normalizedSlotId, out _);
            job.QuarantinedWorkerSlots.TryRemove(baseSlotId, out _);
            job.DrainingWorkerSlots.TryRemove(normalizedSlotId, out _);
            job.FaultedWorkerBaseSlots.TryRemove(baseSlotId, out _);
            RecordJobEvent(job, ProviderCatalog.hy(), ProviderCatalog.Il(), ProviderCatalog.Ic() + normalizedSlotId + ProviderCatalog.IM(), baseSlotId, null, null);
            UpdateJobState(job, null, null, null);
            return new BatchWorkerSlotOperationResponse
            {
                BatchId = batchId,
                SlotId = normalizedSlotId,
                Operation = ProviderCatalog.Im(),
                Applied = true,
                Message = ProviderCatalog.Ic() + normalizedSlotId + ProviderCatalog.IM(),
                RuntimeSettings = BuildRuntimeSettingsResponse(job.GetRuntimeSettings(), false, job),
                Slots = BuildSlotResponses(job)
            };
        }
    }

    /// <summary>
    /// Turns runtime settings into the list of slots that will run optimizations. Local slots use
    /// the `FB` id with no remote name, and remote slots use the worker's name for all three
    /// values.
    /// </summary>
    private IReadOnlyList<WorkerSlot> BuildWorkerSlots(BatchOptimizationRuntimeSettingsResponse settings, bool requireAvailableWorkers = true)
    {
        // Without distribution, the job gets exactly one local slot, and any worker pool is
        // ignored.
        if (!settings.DistributeAcrossWorkers)
            return new ReadOnlySingleList<WorkerSlot>(new WorkerSlot(ProviderCatalog.FB(), ProviderCatalog.FB(), null));

        var slots = new List<WorkerSlot>();
        if (settings.IncludeLocalWorker)
            slots.Add(new WorkerSlot(ProviderCatalog.FB(), ProviderCatalog.FB(), null));

        if (settings.WorkerPool.Count > 0)
        {
            foreach (string worker in settings.WorkerPool)
            {
                // Blank pool entries are skipped instead of failing.
                if (string.IsNullOrWhiteSpace(worker))
                    continue;

                // A pool entry that names the local worker adds another local slot. Repeated slots
                // like this are resolved by `MakeSlotKeysUnique` at the end.
                if (IsLocalWorkerName(worker))
                {
                    slots.Add(new WorkerSlot(ProviderCatalog.FB(), ProviderCatalog.FB(), null));
                    continue;
                }

                string workerName = worker.Trim();
                // A null factory counts as unavailable. Unavailable workers throw when
                // `requireAvailableWorkers` is true and are skipped silently otherwise.
                if (remoteWorkerClientFactory?.IsWorkerAvailable(workerName) != true)
                {
                    if (requireAvailableWorkers)
                        throw new ArgumentException(ProviderCatalog.FC() + workerName + ProviderCatalog.IN(), ProviderCatalog.In());
                    continue;
                }

                slots.Add(new WorkerSlot(workerName, workerName, workerName));
            }
        }
        else if (remoteWorkerClientFactory != null)
        {
            // An empty pool with a factory present means every enabled registered worker gets a
            // slot.
            foreach (var worker in remoteWorkerClientFactory.Workers)
            {
                if (worker.Enabled)
                    slots.Add(new WorkerSlot(worker.Name, worker.Name, worker.Name));
            }
        }

        // Fails when no slot results, for example when the local worker is excluded and every pool
        // worker was blank or skipped.
        if (slots.Count == 0)
            throw new InvalidOperationException(ProviderCatalog.IG());

        return MakeSlotKeysUnique(slots);
    }
}
