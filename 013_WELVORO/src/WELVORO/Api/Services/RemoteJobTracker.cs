/*
 * Keeps remote worker jobs in an in-memory map by local job id and mirrors each one in a durable
 * envelope store, which records a revision and a generation token per job. The constructor reloads
 * every stored envelope and can start the polling loop. TrackJob takes a cross-process file lock
 * and the routing gate, may pin the plugin payloads the job needs, then inserts the envelope.
 * ReconcileJobs and RefreshJob compare the in-memory revision and token with the store and adopt
 * the stored record when they differ. PersistJob and ReleaseJob write with the expected revision
 * and token and call HandleOwnershipConflict before rethrowing a conflict.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using App.Conversion;
using WELVORO.Api.Models;
using WELVORO.Core.Concurrency;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public sealed partial class RemoteJobTracker : IRemoteJobTracker, IDisposable
{
    private readonly RemoteWorkerClientFactory _clientFactory;
    private readonly WebSocketHandler _webSocketHandler;
    private readonly ResultSerializer _resultSerializer;
    private readonly OptimizationResultSerializer _optimizationSerializer;
    private readonly RemoteJobDatabase _envelopeStore;
    private readonly string _envelopeOwnershipLockPath;
    private readonly ILogger<RemoteJobTracker> _logger;
    /// <summary>
    /// Live jobs by local id. The constructor and TrackJob fill it, and ReleaseJob removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteJobInfo> _jobs = new();
    /// <summary>
    /// Status, progress and write time of the last persisted state per job. PersistJob reads it to
    /// skip small updates.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteJobSnapshot> _envelopeDiagnostics = new();
    /// <summary>
    /// Revision last committed per job. It is sent to the store as the expected value, so a
    /// mismatch shows that another writer changed the envelope.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _trackedRevisions = new();
    /// <summary>
    /// Generation token per job. Besides the revision it must match the store, or the in-memory
    /// copy is treated as stale.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _trackedGenerationTokens = new();
    private readonly ExecutionGate _pluginPreparationLock = new();
    private readonly KeyedLockPool _envelopeLocks = new(2, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Initial and maximum count are both 8, the same value as MaxConcurrentPollsPerTick.
    /// </summary>
    private readonly SemaphoreSlim _pollSemaphore = new(8, 8);
    /// <summary>
    /// TrackJob holds this across its store lookup and insert, so two calls in this process cannot
    /// both insert the same id.
    /// </summary>
    private readonly object _workerRoutingGate = new();
    private readonly CancellationTokenSource _shutdownCts = new();
    private readonly Task _pollingTask;
    private int _disposed;

    private readonly Dictionary<string, Task> _downloadTasks = new(StringComparer.Ordinal);
    private readonly ManualResetEventSlim _downloadsIdleSignal = new(initialState: false);

    // Polling settings
    private static readonly TimeSpan PollInterval;
    private const int MaxConcurrentPollsPerTick = 8;
    private const int MaxConsecutivePolls = 2;
    private const int PluginPreparationEtagReadChunkSize = 4096;

    private static readonly JsonSerializerOptions RemoteJsonOptions;

    /// <summary>
    /// ValidateBacktestHeader requires the header's ledger contract to equal this string exactly,
    /// using an ordinal comparison.
    /// </summary>
    private const string BacktestLedgerContract = "external-ledger";

    internal RemoteJobTracker(
        RemoteWorkerClientFactory clientFactory,
        WebSocketHandler webSocketHandler,
        ResultSerializer resultSerializer,
        OptimizationResultSerializer optimizationSerializer,
        ILogger<RemoteJobTracker> logger,
        string resultsFolder,
        bool startPolling)
    {
        _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
        _webSocketHandler = webSocketHandler;
        _resultSerializer = resultSerializer ?? throw new ArgumentNullException(nameof(resultSerializer));
        _optimizationSerializer = optimizationSerializer ?? throw new ArgumentNullException(nameof(optimizationSerializer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _envelopeStore = new RemoteJobDatabase(resultsFolder);
        // One lock file in the results folder. TrackJob takes a per-job named lock inside it.
        _envelopeOwnershipLockPath = Path.Combine(resultsFolder, ".remote-envelopes.lock");

        // A duplicate local id among the stored envelopes throws and aborts construction.
        foreach (var envelope in _envelopeStore.GetAllJobs())
        {
            var restored = envelope.Job;
            if (!_jobs.TryAdd(restored.LocalJobId, restored))
                throw new InvalidDataException($"Duplicate remote job envelope '{restored.LocalJobId}'.");
            _trackedRevisions[restored.LocalJobId] = envelope.Revision;
            _trackedGenerationTokens[restored.LocalJobId] = envelope.GenerationToken;
            _envelopeDiagnostics[restored.LocalJobId] = new RemoteJobSnapshot(
                restored.Status,
                restored.ProgressPercent,
                envelope.UpdatedAtUtc);
            // The WebSocket handler is not null-checked in the constructor, so every use of it is
            // null-conditional.
            _webSocketHandler?.InitializeJobBuffer(restored.LocalJobId);
        }

        if (_jobs.Count > 0)
        {
            _logger.LogWarning(
                "Restored {Count} durable remote job envelopes; active worker jobs will be reconciled by polling.",
                _jobs.Count);
        }

        // With startPolling false, the polling task is an already completed task.
        _pollingTask = startPolling ? Task.Run(PollLoopAsync) : Task.CompletedTask;
    }

    public void TrackJob(RemoteJobInfo jobInfo)
    {
        ArgumentNullException.ThrowIfNull(jobInfo);
        ArgumentException.ThrowIfNullOrWhiteSpace(jobInfo.LocalJobId);
        ArgumentException.ThrowIfNullOrWhiteSpace(jobInfo.RemoteJobId);
        ArgumentException.ThrowIfNullOrWhiteSpace(jobInfo.JobType);
        ArgumentException.ThrowIfNullOrWhiteSpace(jobInfo.WorkerName);
        ThrowIfShuttingDown();

        // TryAcquire yields null when the named lock is held. The using keeps the lock until the
        // method returns, which is after the log call.
        using var ownershipLock = CrossProcessFileLock.TryAcquire(_envelopeOwnershipLockPath, GetOwnershipLockName(jobInfo.LocalJobId));
        if (ownershipLock is null)
        {
            throw new InvalidOperationException(
                $"Remote job '{jobInfo.LocalJobId}' is owned by another platform process. " +
                "Start remote platforms with private WORKING_DIRECTORY values.");
        }

        var locked = false;
        try
        {
            // Monitor.Enter with ref locked lets the finally block release the gate only if it was
            // actually taken.
            Monitor.Enter(_workerRoutingGate, ref locked);
            var current = _envelopeStore.GetJob(jobInfo.LocalJobId);
            // The envelope already exists in the store. It is adopted into memory so this process
            // sees it, and the call then refuses instead of overwriting it.
            if (current is not null)
            {
                AdoptRecord(current);
                throw new InvalidOperationException($"Remote job '{jobInfo.LocalJobId}' is owned by another platform process.");
            }
            if (_jobs.ContainsKey(jobInfo.LocalJobId))
                throw new InvalidOperationException($"Remote job '{jobInfo.LocalJobId}' is owned by another platform process.");

            // Payload pinning runs only for a job still in Submitting that has not been prepared,
            // and only when AlgorithmFactory reports current payloads.
            if (jobInfo.Status == RemoteJobStatus.Submitting && !jobInfo.PluginGenerationsPrepared)
            {
                var currentPluginPayloads = AlgorithmFactory.CurrentPluginPayloads;
                if (currentPluginPayloads is not null)
                {
                    var skipAlgorithmSync = _clientFactory.GetWorkerConfig(jobInfo.WorkerName)?.SkipAlgorithmSync ?? false;
                    // Hashes come from the backtest request, otherwise from the optimization
                    // request, copied into a case-insensitive map. With neither present, the
                    // required set is snapshotted from AlgorithmFactory, unless the worker skips
                    // algorithm sync, in which case the map stays null.
                    var requiredPluginPayloadMap = (jobInfo.BacktestRequest?.RequiredPluginRuntimePayloadHashes
                        ?? jobInfo.OptimizationRequest?.RequiredPluginRuntimePayloadHashes)?.ToDictionary(
                            pair => pair.Key,
                            pair => pair.Value,
                            StringComparer.OrdinalIgnoreCase)
                        ?? (skipAlgorithmSync ? null : AlgorithmFactory.SnapshotRequiredPluginPayloads());
                    var capturedPluginPayloads = new List<LoadedPluginSourcePayload>();

                    if (!skipAlgorithmSync && requiredPluginPayloadMap is not null)
                    {
                        foreach (var (pluginKey, payloadHash) in requiredPluginPayloadMap)
                        {
                            // Each required hash must match exactly one current payload. No match
                            // throws InvalidDataException, and more than one match makes
                            // SingleOrDefault throw.
                            var payload = currentPluginPayloads.SingleOrDefault(candidate =>
                                candidate.RuntimePayloadHash == payloadHash)
                                ?? throw new InvalidDataException($"Remote job requires source payload '{pluginKey}' before resume.");
                            capturedPluginPayloads.Add(payload);
                        }
                    }

                    // The requests are rewritten with the resolved map, so the stored envelope
                    // carries the exact hashes. A null map clears them.
                    if (jobInfo.BacktestRequest is not null)
                        jobInfo.SetRequest(jobInfo.BacktestRequest with
                        {
                            RequiredPluginRuntimePayloadHashes = requiredPluginPayloadMap
                        });
                    if (jobInfo.OptimizationRequest is not null)
                        jobInfo.SetRequest(jobInfo.OptimizationRequest with
                        {
                            RequiredPluginRuntimePayloadHashes = requiredPluginPayloadMap
                        });

                    jobInfo.CapturedPluginPayloads = capturedPluginPayloads;
                    jobInfo.PluginGenerationsPrepared = true;
                }
            }

            // The store insert comes before the in-memory add. If TryAdd then fails, the envelope
            // is already committed.
            var committed = _envelopeStore.InsertJob(jobInfo);
            if (!_jobs.TryAdd(jobInfo.LocalJobId, jobInfo))
                throw new InvalidDataException($"Remote job '{jobInfo.LocalJobId}' changed concurrently.");
            // Revision and token come from the insert result, so later PersistJob calls expect
            // exactly this committed state.
            _trackedRevisions[jobInfo.LocalJobId] = committed.Revision;
            _trackedGenerationTokens[jobInfo.LocalJobId] = committed.GenerationToken;
            _envelopeDiagnostics[jobInfo.LocalJobId] = new RemoteJobSnapshot(
                jobInfo.Status,
                jobInfo.ProgressPercent,
                committed.UpdatedAtUtc);

            _webSocketHandler?.InitializeJobBuffer(jobInfo.LocalJobId);
        }
        finally
        {
            if (locked)
                Monitor.Exit(_workerRoutingGate);
        }

        _logger.LogInformation(
            "Tracking remote {JobType} job {LocalJobId} as {RemoteJobId} on worker {WorkerName}",
            jobInfo.JobType, jobInfo.LocalJobId, jobInfo.RemoteJobId, jobInfo.WorkerName);
    }

    internal void ReconcileJobs()
    {
        ThrowIfShuttingDown();

        // Entries missing from memory, or whose revision or token differs from the store, are
        // reconciled. A second pass then covers in-memory ids the store no longer has.
        var entries = _envelopeStore.GetJobSummaries();
        var liveIds = entries.Select(entry => entry.LocalJobId).ToHashSet(StringComparer.Ordinal);

        foreach (var entry in entries)
        {
            if (!_jobs.ContainsKey(entry.LocalJobId)
                || !_trackedRevisions.TryGetValue(entry.LocalJobId, out var revision)
                || revision != entry.Revision
                || !_trackedGenerationTokens.TryGetValue(entry.LocalJobId, out var trackedGenerationToken)
                || !string.Equals(trackedGenerationToken, entry.GenerationToken, StringComparison.Ordinal))
            {
                ReconcileJob(entry.LocalJobId);
            }
        }

        // Enumerating ConcurrentDictionary keys does not throw if ReconcileJob changes the map
        // during the loop.
        foreach (var stale in _jobs.Keys)
        {
            if (!liveIds.Contains(stale))
                ReconcileJob(stale);
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Any other string, including a differently cased name,
    /// throws with the worker and job type in the message.
    /// </summary>
    internal static RemoteJobStatus ParseJobStatus(RemoteJobInfo jobInfo, string status)
        => status switch
        {
            "Pending" => RemoteJobStatus.Pending,
            "Running" => RemoteJobStatus.Running,
            "Completed" => RemoteJobStatus.Completed,
            "Failed" => RemoteJobStatus.Failed,
            "Cancelled" => RemoteJobStatus.Cancelled,
            _ => throw new InvalidDataException(
                $"Remote worker '{jobInfo.WorkerName}' returned unknown {jobInfo.JobType} job status '{status}'.")
        };

    /// <summary>
    /// Backoff is capped at 120 seconds, with deterministic jitter from an FNV-1a hash of the job
    /// id and attempt. Attempt 0 gives base 1 and jitter range 1, so 1 or 2 seconds. Attempt 3
    /// gives base 8 and range 2, so 8 to 10. From attempt 7 the base is min(120, 128) = 120, so the
    /// result is always 120.
    /// </summary>
    private static int ComputeRetryDelaySeconds(string localJobId, int attempt)
    {
        var hash = 2166136261u;
        var baseSeconds = Math.Min(120, 1 << Math.Min(attempt, 7));
        var jitterRange = Math.Max(1, baseSeconds / 4);
        foreach (var character in localJobId)
        {
            hash ^= character;
            hash *= 16777619u;
        }
        hash ^= (uint)attempt;
        hash *= 16777619u;
        return Math.Min(120, baseSeconds + (int)(hash % (uint)(jitterRange + 1)));
    }

    /// <summary>
    /// Returns the current instance when the revision and token still match the store. Returns null
    /// after forgetting a job that left the store. With no tracked copy, it adopts and returns the
    /// stored job. When the generation or job identity differs, it adopts the stored record and
    /// returns null so the caller drops its copy. Otherwise it refreshes the caller's instance.
    /// </summary>
    private RemoteJobInfo? RefreshJob(string localJobId, RemoteJobInfo? tracked)
    {
        var summary = _envelopeStore.GetJobSummary(localJobId);
        if (!summary.HasValue)
        {
            ForgetJob(localJobId);
            return null;
        }

        if (_jobs.TryGetValue(localJobId, out var current)
            && _trackedRevisions.TryGetValue(localJobId, out var revision)
            && revision == summary.Value.Revision
            && _trackedGenerationTokens.TryGetValue(localJobId, out var generationToken)
            && string.Equals(generationToken, summary.Value.GenerationToken, StringComparison.Ordinal))
        {
            return current;
        }

        // The summary existed a moment ago, but the full record can still be gone by this read, so
        // null is handled the same way.
        var record = _envelopeStore.GetJob(localJobId);
        if (record is null)
        {
            ForgetJob(localJobId);
            return null;
        }

        if (tracked is null)
        {
            AdoptRecord(record);
            return record.Job;
        }

        // This checks the generation token against the full record just read, not against the
        // earlier summary.
        if (!_trackedGenerationTokens.TryGetValue(localJobId, out var trackedGenerationToken)
            || !string.Equals(trackedGenerationToken, record.GenerationToken, StringComparison.Ordinal))
        {
            AdoptRecord(record);
            _logger.LogWarning(
                "Remote job {LocalJobId} ({RemoteJobId} on worker {WorkerName}) was stored under a different generation; the stored record replaced the in-memory copy",
                localJobId, record.Job.RemoteJobId, record.Job.WorkerName);
            return null;
        }

        if (!IsSameJob(tracked, record.Job))
        {
            AdoptRecord(record);
            _logger.LogWarning(
                "Remote job {LocalJobId} no longer matches the stored job {RemoteJobId} on worker {WorkerName}; the stored record replaced the in-memory copy",
                localJobId, record.Job.RemoteJobId, record.Job.WorkerName);
            return null;
        }

        // Stored state is copied into the caller's object, and that object is put back in the map.
        // References held elsewhere therefore stay live and up to date.
        CopyJobState(tracked, record.Job);
        _jobs[localJobId] = tracked;
        _trackedRevisions[localJobId] = record.Revision;
        _trackedGenerationTokens[localJobId] = record.GenerationToken;
        _envelopeDiagnostics[localJobId] = new RemoteJobSnapshot(tracked.Status, tracked.ProgressPercent, record.UpdatedAtUtc);
        return tracked;
    }

    private static void CopyJobState(RemoteJobInfo target, RemoteJobInfo source)
    {
        target.SetRequest(source.BacktestRequest);
        target.SetRequest(source.OptimizationRequest);
        target.PluginGenerationsPrepared = source.PluginGenerationsPrepared;
        target.CapturedPluginPayloads = source.CapturedPluginPayloads;
        target.Status = source.Status;
        target.ProgressPercent = source.ProgressPercent;
        target.ProcessedBars = source.ProcessedBars;
        target.TotalBars = source.TotalBars;
        target.CompletedBacktests = source.CompletedBacktests;
        target.TotalCombinations = source.TotalCombinations;
        target.BestParameters = source.BestParameters;
        target.BestMetricValue = source.BestMetricValue;
        target.BestBacktest = source.BestBacktest;
        target.LatestGenerationDiagnostics = source.LatestGenerationDiagnostics;
        target.CompletedAt = source.CompletedAt;
        target.Error = source.Error;
        target.FailureClassification = source.FailureClassification;
        target.DownloadAttemptCount = source.DownloadAttemptCount;
        target.NextDownloadAttemptUtc = source.NextDownloadAttemptUtc;
        target.LastDownloadError = source.LastDownloadError;
        target.ConnectivityAttemptCount = source.ConnectivityAttemptCount;
        target.NextConnectivityAttemptUtc = source.NextConnectivityAttemptUtc;
        target.LastConnectivityError = source.LastConnectivityError;
        target.StatusBeforeOwnershipConflict = source.StatusBeforeOwnershipConflict;
    }

    private void PersistJob(RemoteJobInfo jobInfo, bool force)
    {
        // The write is skipped unless forced or something changed enough. For example, from a
        // snapshot of Running at 40% ten seconds ago, Running at 43% is skipped, while 45%, a new
        // status, or 30 seconds elapsed is written.
        var now = DateTime.UtcNow;
        if (!force
            && _envelopeDiagnostics.TryGetValue(jobInfo.LocalJobId, out var snapshot)
            && snapshot.Status == jobInfo.Status
            && Math.Abs(snapshot.ProgressPercent - jobInfo.ProgressPercent) < 5d
            && now - snapshot.PersistedAt < TimeSpan.FromSeconds(30))
        {
            return;
        }

        // A missing revision means this process no longer owns the job. Conflict handling runs,
        // then a conflict is thrown with revision 0.
        if (!_trackedRevisions.TryGetValue(jobInfo.LocalJobId, out var revision))
        {
            HandleOwnershipConflict(jobInfo);
            throw new JobRevisionConflictException(jobInfo.LocalJobId, 0L);
        }
        if (!_trackedGenerationTokens.TryGetValue(jobInfo.LocalJobId, out var generationToken))
        {
            HandleOwnershipConflict(jobInfo);
            throw new JobRevisionConflictException(jobInfo.LocalJobId, revision);
        }

        long committedRevision;
        try
        {
            // The store advances the revision only if the expected revision and token still match.
            // Otherwise the conflict is handled here and rethrown to the caller.
            committedRevision = _envelopeStore.AdvanceRevision(jobInfo, revision, generationToken);
        }
        catch (JobRevisionConflictException)
        {
            HandleOwnershipConflict(jobInfo);
            throw;
        }

        // Only the revision and snapshot are updated. The generation token stays the same across
        // ordinary writes.
        _trackedRevisions[jobInfo.LocalJobId] = committedRevision;
        _envelopeDiagnostics[jobInfo.LocalJobId] = new RemoteJobSnapshot(jobInfo.Status, jobInfo.ProgressPercent, now);
    }

    /// <summary>
    /// Makes a final write of the job's state with the expected revision and token, then drops the
    /// job from all in-memory maps. It takes the same conflict path as PersistJob.
    /// </summary>
    private void ReleaseJob(RemoteJobInfo jobInfo)
    {
        if (!_trackedRevisions.TryGetValue(jobInfo.LocalJobId, out var revision))
        {
            HandleOwnershipConflict(jobInfo);
            throw new JobRevisionConflictException(jobInfo.LocalJobId, 0L);
        }
        if (!_trackedGenerationTokens.TryGetValue(jobInfo.LocalJobId, out var generationToken))
        {
            HandleOwnershipConflict(jobInfo);
            throw new JobRevisionConflictException(jobInfo.LocalJobId, revision);
        }

        try
        {
            _envelopeStore.UpdateJob(jobInfo, revision, generationToken);
        }
        catch (JobRevisionConflictException)
        {
            HandleOwnershipConflict(jobInfo);
            throw;
        }

        // The job is removed from the map only if the entry still equals this jobInfo. The
        // revision, token and snapshot entries are removed unconditionally.
        _jobs.TryRemove(new KeyValuePair<string, RemoteJobInfo>(jobInfo.LocalJobId, jobInfo));
        _trackedRevisions.TryRemove(jobInfo.LocalJobId, out _);
        _trackedGenerationTokens.TryRemove(jobInfo.LocalJobId, out _);
        _envelopeDiagnostics.TryRemove(jobInfo.LocalJobId, out _);
    }

    private static void ValidateBacktestHeader(RemoteJobInfo jobInfo, BacktestResultHeaderResponse header)
    {
        // The header must name the external ledger contract and report non-negative trade and
        // order counts. Its embedded Trades and Orders lists must be present and empty.
        if (!string.Equals(header.LedgerContract, BacktestLedgerContract, StringComparison.Ordinal)
            || header.TradeCount < 0
            || header.OrderCount < 0
            || header.Header.Trades is not { Count: 0 }
            || header.Header.Orders is not { Count: 0 })
        {
            throw new InvalidDataException("Backtest result header does not follow the external ledger contract.");
        }

        ApplyBacktestHeader(jobInfo, header.Header);
    }

    private async Task SaveResponseAsync(string localJobId, string workerName, string jobType, BacktestResultResponse result)
    {
        // The response is cloned with this job's local id, worker and type before being saved
        // under the local id.
        var response = ResultSerializer.CloneWithJobInfo(localJobId, workerName, jobType, result);
        await _resultSerializer.SaveResultResponseAsync(localJobId, response);
    }
}
