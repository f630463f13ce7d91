/*
 * Holds one optimization batch's live state while the service drives it. Ordinal concurrent maps
 * record which optimizations started, on which slot and with which request, and which slots are
 * draining, faulted or quarantined. Runtime settings are replaced as a whole under
 * PersistenceGate, and callers always receive copies of the worker pool. Cancellation happens
 * once, either directly or through the service token after LinkCancellation. Completion is a task
 * that callers wait on only when the job was started.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// BatchOptimizationJob's identity, plans, queues, slot maps, runtime settings, cancellation and
/// progress, as BatchOptimizationService reads them.
/// </summary>
public sealed partial class BatchOptimizationJob
{
    /// <summary>
    /// Guards the check and set of the cancellation flag, so two concurrent Cancel calls cancel the
    /// token only once.
    /// </summary>
    private readonly object _requestCancellationLock = new();
    /// <summary>
    /// Continuations run asynchronously, so whoever calls Complete does not run the waiters' code
    /// inline.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private BatchOptimizationRuntimeSettingsResponse _runtimeSettings = new();
    private IDisposable? _progressReporter;
    private DateTime? _completedAt;

    public string BatchId { get => _jobId; init => _jobId = value; }
    public BatchOptimizationRequest Request { get => _request; init => _request = value; }
    public BatchOptimizationStatus Status { get => _status; set => _status = value; }
    /// <summary>
    /// An unset start time reads as default(DateTime).
    /// </summary>
    public DateTime StartedAt { get => _startedAt ?? default; init => _startedAt = value; }
    public DateTime? CompletedAt { get => _completedAt; set => _completedAt = value; }
    public string? Error { get => _lastError; set => _lastError = value; }

    public CancellationTokenSource CancellationTokenSource { get; } = new();
    /// <summary>
    /// The lock for runtime settings, worker slot lists and snapshot writes, which the service also
    /// takes. C# locks are reentrant, so nested use on one thread does not deadlock.
    /// </summary>
    public object PersistenceGate { get; } = new();
    public List<BatchPlan> Plans { get; } = new();
    public List<WorkerSlot> WorkerSlots { get; } = new();
    public ConcurrentQueue<BatchPlan> PendingPlans { get; } = new();
    public ConcurrentQueue<BatchOptimizationEventDto> Events { get; } = new();
    public ConcurrentDictionary<string, bool> SupersededOptimizationIds { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, bool> StartedOptimizations { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, OptimizationRequest> OptimizationRequestsById { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, BatchPlan> OptimizationPlansById { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an optimization id to the slot id it was started on; the service removes the entry when
    /// that optimization finishes.
    /// </summary>
    public ConcurrentDictionary<string, string> StartedWorkerSlotsById { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// These slot maps hold a reason text for each slot key, and the slot overlay reports that text
    /// as the slot's Reason.
    /// </summary>
    public ConcurrentDictionary<string, string> FaultedWorkerBaseSlots { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, string> DrainingWorkerSlots { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, string> QuarantinedWorkerSlots { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, bool> CompletedRemoteDataSyncKeys { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, SemaphoreSlim> RemoteDataSyncLocks { get; } = new(StringComparer.Ordinal);
    public List<string> OptimizationIds { get; } = new();
    /// <summary>
    /// A public field, so callers can pass it by ref to Interlocked.Increment.
    /// </summary>
    public int StartedOptimizationsCount;
    public int CompletedOptimizations => _processedCount;
    public CancellationToken CancellationToken => CancellationTokenSource.Token;

    public void TrackOptimization(string optimizationId)
    {
        lock (OptimizationIds)
        {
            // Checked under the list's own lock, so an id is kept once even when it is tracked
            // twice.
            if (!OptimizationIds.Contains(optimizationId))
                OptimizationIds.Add(optimizationId);
        }
    }

    public void MarkProcessed(bool failed)
    {
        // Both counters use atomic increments; a failed optimization raises both the processed
        // count and the failed count.
        Interlocked.Increment(ref _processedCount);
        if (failed)
            Interlocked.Increment(ref _failedCount);
    }

    public void InitializeRuntimeSettings(BatchOptimizationRequest request)
    {
        _totalCount = request.Optimizations.Count;
        // A value below 1 becomes 1. The worker pool is copied, so later edits to the request's
        // list do not reach the settings.
        _runtimeSettings = new BatchOptimizationRuntimeSettingsResponse
        {
            BatchId = BatchId,
            MaxConcurrentOptimizations = Math.Max(1, request.MaxConcurrentOptimizations),
            DistributeAcrossWorkers = request.DistributeAcrossWorkers,
            WorkerPool = request.WorkerPool.ToList(),
            IncludeLocalWorker = request.IncludeLocalWorker,
            SyncRemoteDataBeforeStart = request.SyncRemoteDataBeforeStart
        };
    }

    public BatchOptimizationRuntimeSettingsResponse GetRuntimeSettings()
    {
        // Returns a copy with its own list, so a caller that changes WorkerPool does not change
        // the stored settings.
        lock (PersistenceGate)
            return _runtimeSettings with { WorkerPool = _runtimeSettings.WorkerPool.ToList() };
    }

    /// <summary>Applies the non-null values of the update, validates the result and keeps it.</summary>
    public BatchOptimizationRuntimeSettingsResponse UpdateRuntimeSettings(BatchOptimizationRuntimeUpdateRequest update, Action<BatchOptimizationRuntimeSettingsResponse> validate)
    {
        lock (PersistenceGate)
        {
            // Each null field of the update keeps its current value: an update that sets only
            // MaxConcurrentOptimizations to 4 changes that one field.
            var next = _runtimeSettings with
            {
                MaxConcurrentOptimizations = update.MaxConcurrentOptimizations ?? _runtimeSettings.MaxConcurrentOptimizations,
                DistributeAcrossWorkers = update.DistributeAcrossWorkers ?? _runtimeSettings.DistributeAcrossWorkers,
                IncludeLocalWorker = update.IncludeLocalWorker ?? _runtimeSettings.IncludeLocalWorker,
                WorkerPool = update.WorkerPool?.ToList() ?? _runtimeSettings.WorkerPool.ToList(),
                SyncRemoteDataBeforeStart = update.SyncRemoteDataBeforeStart ?? _runtimeSettings.SyncRemoteDataBeforeStart
            };
            // If the validator throws, _runtimeSettings stays unchanged.
            validate(next);
            _runtimeSettings = next;
            return next;
        }
    }

    public void AttachProgressReporter(IDisposable reporter) => _progressReporter = reporter;

    public void DetachProgressReporter()
    {
        // The exchange makes exactly one caller responsible for disposal; later callers get null
        // and do nothing.
        Interlocked.Exchange(ref _progressReporter, null)?.Dispose();
    }

    public void LinkCancellation(CancellationToken serviceToken)
    {
        // Marks the job as started, so WaitForCompletionAsync now waits for Complete; cancelling
        // the service token then cancels the job.
        _isStarted = true;
        _cancellationRegistration = serviceToken.Register(Cancel);
    }

    public void Cancel()
    {
        lock (_requestCancellationLock)
        {
            // Calls on a disposed job and repeated requests are ignored. The token is cancelled
            // outside the lock, so its callbacks do not run while the lock is held.
            if (_isDisposed || _isCancellationRequested)
                return;
            _isCancellationRequested = true;
        }
        CancellationTokenSource.Cancel();
    }

    public bool IsCancellationRequested => _isCancellationRequested;

    public bool IsGracefulStop { get; private set; }

    /// <summary>A graceful stop cancels the batch's work but leaves its status to the restore.</summary>
    public void CancelForGracefulStop()
    {
        // Set before cancelling, so code that reacts to the cancellation already sees that the
        // stop is graceful.
        IsGracefulStop = true;
        _requestCancellationRegistration?.Dispose();
        Cancel();
    }

    public void Complete() => _completion.TrySetResult();

    /// <summary>
    /// A job that was never linked returns a completed task, so waiting on it does not hang.
    /// </summary>
    public Task WaitForCompletionAsync() => _isStarted ? _completion.Task : Task.CompletedTask;

    public void Stop()
    {
        DetachProgressReporter();
        Complete();
    }
}
