/*
 * Runs batches of walk-forward jobs in background runner tasks, keeps each batch's state in a JSON
 * status file, and pages through a catalogue of those files. An item moves from StartItem through
 * PollItem, which asks the walk-forward engine for job and result state, to CompleteItem or a
 * retry; RefreshBatchStatus then rolls the items up into a batch status, and PersistRunner writes
 * it atomically and reindexes the catalogue. Each runner is guarded by its own Gate, the catalogue
 * index and paging snapshots share _catalogSync, and background tasks and shutdown share
 * _recoverySync. A Revision ahead of PersistedRevision marks unsaved runner changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Platform.Contracts.V1.Common;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>Durable optimization-to-walk-forward batch service.</summary>
public sealed partial class WalkForwardBatchService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Stamped into every status, catalogue page and summary this service builds; ValidateSummary
    /// rejects a summary carrying any other value.
    /// </summary>
    private const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Page size used when a caller passes none; GetCatalogPage accepts 1 through MaximumPageSize
    /// inclusive and throws for anything outside that range.
    /// </summary>
    private const int DefaultPageSize = 100;
    private const int MaximumPageSize = 500;
    private const int ExpectedRuntimeUpdateConflictRetryLimit = 64;
    /// <summary>
    /// How long a catalogue snapshot, and so every cursor pointing into it, stays usable after the
    /// first page is served; at the default a caller has two seconds from the first page before
    /// follow-up cursors report expiry.
    /// </summary>
    private static readonly TimeSpan DefaultCatalogSnapshotTtl = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Batch statuses that mean no further work will run; matching is ordinal, so the strings must
    /// agree exactly, including case.
    /// </summary>
    private static readonly HashSet<string> TerminalBatchStatuses = new(StringComparer.Ordinal)
    {
        V1Strings.WalkForwardBatchStatus.Completed,
        V1Strings.WalkForwardBatchStatus.Failed,
        V1Strings.WalkForwardBatchStatus.Cancelled,
    };
    /// <summary>
    /// ValidateSummary requires every summary item's status to be a member of this set.
    /// </summary>
    private static readonly HashSet<string> SummaryItemStatuses;
    /// <summary>
    /// Used for both the persisted status file and the summary JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions;
    private static readonly JsonSerializerOptions CompactJsonOptions;

    private readonly IWalkForwardBatchEngine _walkForwardService;
    /// <summary>
    /// Live runners keyed by batch id. A batch with no entry here exists only on disk, and methods
    /// such as UpdateRuntime then answer from the stored status instead of a runner.
    /// </summary>
    private readonly ConcurrentDictionary<string, BatchRunner> _runtimes = new();
    private readonly OptimizationResultSerializer? _optimizationSerializer;
    private readonly ILogger<WalkForwardBatchService> _logger;
    private readonly string _rootPath;
    private readonly string _archivePath;
    private readonly TimeSpan _pollInterval;
    private readonly Func<string, Task>? _beforeRunnerRetirementAsync;
    /// <summary>
    /// Invoked by PersistRunner with the validated status just before it is written; if it throws,
    /// the write is skipped and PersistedRevision stays behind, so the next persist tries the same
    /// revision again.
    /// </summary>
    private readonly Action<WalkForwardBatchStatusResponse>? _beforeSnapshotPersist;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _catalogSnapshotTtl;
    /// <summary>
    /// Serializes summary generation so two callers never write the same summary files at once.
    /// </summary>
    private readonly object _summarySync = new();
    /// <summary>
    /// Guards both _archiveIndex and _snapshots. RefreshCatalog reads status files outside this
    /// lock and takes it only briefly to compare stamps or update the index.
    /// </summary>
    private readonly object _catalogSync = new();
    private readonly Dictionary<string, CatalogEntry> _archiveIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Paging snapshots keyed by the 32-character id that is embedded in their cursors.
    /// </summary>
    private readonly Dictionary<string, CatalogSnapshot> _snapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _recoveryTasks, _recoveryFailures and _shutdownTask; StartRunner and BeginShutdown
    /// both take it when registering or collecting background work.
    /// </summary>
    private readonly object _recoverySync = new();
    private readonly HashSet<Task> _recoveryTasks = [];
    private readonly List<Exception> _recoveryFailures = [];
    private readonly CancellationTokenSource _recoveryCancellation = new();
    /// <summary>
    /// Continuations run asynchronously, so completing this source inside the _recoverySync lock in
    /// BeginShutdown never runs waiter code while the lock is held.
    /// </summary>
    private readonly TaskCompletionSource _recoveryReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set once by BeginShutdown; later calls return the same task instead of starting another
    /// shutdown.
    /// </summary>
    private Task? _shutdownTask;
    /// <summary>
    /// Read under _recoverySync in BeginShutdown: while still zero, shutdown completes
    /// _recoveryReady itself so nothing waits forever on a recovery that never ran.
    /// _disposeRequested is written with Volatile.Write so other threads see the flag without
    /// taking the lock.
    /// </summary>
    private int _recoveryStarted;
    private int _disposeRequested;

    public WalkForwardBatchService(
        IWalkForwardBatchEngine walkForwardService,
        string resultsFolder,
        ILogger<WalkForwardBatchService> logger,
        OptimizationResultSerializer? optimizationSerializer = null,
        TimeSpan? pollInterval = null,
        Func<string, Task>? beforeRunnerRetirementAsync = null,
        TimeProvider? timeProvider = null,
        TimeSpan? catalogSnapshotTtl = null,
        Action<WalkForwardBatchStatusResponse>? beforeSnapshotPersist = null)
    {
        _walkForwardService = walkForwardService;
        _optimizationSerializer = optimizationSerializer;
        _logger = logger;
        // Each batch gets a directory named by its id beneath this root; RefreshCatalog treats
        // every subdirectory here as a batch and requires a status file in it.
        _rootPath = Path.Combine(resultsFolder, "walk-forward-batches");
        _archivePath = Path.Combine(resultsFolder, "optimization-runs", "walk-forward-batches");
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(1);
        // Checked after the one-second default is applied, so only an explicit zero or negative
        // value throws.
        if (_pollInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pollInterval),
                Resources.ProviderCatalog.PollIntervalOutOfRange());
        }

        _beforeRunnerRetirementAsync = beforeRunnerRetirementAsync;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _catalogSnapshotTtl = catalogSnapshotTtl ?? DefaultCatalogSnapshotTtl;
        // Same rule for the snapshot lifetime: only an explicit zero or negative value is
        // rejected.
        if (_catalogSnapshotTtl <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(catalogSnapshotTtl),
                Resources.ProviderCatalog.CatalogSnapshotTtlOutOfRange());
        }

        _beforeSnapshotPersist = beforeSnapshotPersist;
        // Both directory trees exist before recovery starts, and CreateDirectory does nothing when
        // they already exist.
        Directory.CreateDirectory(_rootPath);
        Directory.CreateDirectory(_archivePath);
        // If starting recovery throws, the half-built instance is never handed to a caller and so
        // never disposed; the cancellation source is disposed here before the exception
        // propagates.
        try
        {
            StartRecoveryNoThrow();
        }
        catch
        {
            _recoveryCancellation.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Merges active parameters with a template, keys compared without regard to case and values
    /// normalized from JsonElement first. Template keys absent from active are added; a key present
    /// in both must carry an equal value per ValueEquals or the merge throws. Example: active
    /// {Period: 14} with template {period: 14, Fast: 3} gives {Period: 14, Fast: 3}, while template
    /// {period: 20} throws the conflict error naming "period".
    /// </summary>
    private static Dictionary<string, object> ToObjectDictionary(
        IReadOnlyDictionary<string, object> active,
        IReadOnlyDictionary<string, object> template)
    {
        // Because the comparer ignores case, active keys that differ only in case collide here and
        // ToDictionary throws ArgumentException.
        var merged = active.ToDictionary(
            pair => pair.Key,
            pair => NormalizeValue(pair.Value),
            StringComparer.OrdinalIgnoreCase);
        foreach (var pair in template)
        {
            var value = NormalizeValue(pair.Value);
            if (!merged.TryAdd(pair.Key, value)
                && !ValueEquals(merged[pair.Key], value))
            {
                throw new InvalidOperationException(
                    "legacy_inline_strategy_parameter_conflict:" + pair.Key
                    + Resources.ProviderCatalog.ParameterConflictSuffix());
            }
        }

        return merged;
    }

    /// <summary>
    /// Rejects an optimization-backed request before any batch is created, checking sources first,
    /// then numeric bounds, then the enum choices; the first failing rule throws.
    /// </summary>
    private static void ValidateOptimizationBackedRequest(
        WalkForwardBatchFromOptimizationRequest request)
    {
        if (request.Sources is not { Count: > 0 })
        {
            throw new ArgumentException(
                Resources.ProviderCatalog.SourcesRequired(),
                nameof(request));
        }

        // Every source needs a platform and a symbol, and no pair may repeat. The tuple comparison
        // is case-sensitive, so ("A", "X") and ("a", "X") count as distinct sources.
        if (request.Sources.Any(static source =>
                string.IsNullOrWhiteSpace(source.Platform) || string.IsNullOrWhiteSpace(source.Symbol))
            || request.Sources.Select(static source => (source.Platform, source.Symbol))
                .Distinct().Count() != request.Sources.Count)
        {
            throw new ArgumentException(
                "walk_forward_batch_conflicting_duplicate_source",
                nameof(request));
        }

        if (request.RangeWidthPct <= 0m)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.RangeWidthPctOutOfRange());
        }

        // The optimizer population must hold at least four members; three or fewer throws.
        if (request.PopulationSize < 4)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.PopulationSizeOutOfRange());
        }

        if (request.Generations <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.GenerationsOutOfRange());
        }

        // These window settings use pattern matching, so a null value skips the check and only a
        // supplied out-of-range value throws.
        if (request.NumberOfWindows is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.NumberOfWindowsOutOfRange());
        }

        // A supplied window must be at least two days long; one day or less throws.
        if (request.WindowSizeDays is <= 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.WindowSizeDaysOutOfRange());
        }

        if (request.StepSizeDays is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.StepSizeDaysOutOfRange());
        }

        // The in-sample share must lie strictly between 0 and 1, so 0.7 passes while 0 and 1 both
        // throw.
        if (request.InSampleRatio is <= 0 or >= 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.InSampleRatioOutOfRange());
        }

        // A zero purge gap is allowed; only negative values throw.
        if (request.PurgeGapDays < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.PurgeGapDaysOutOfRange());
        }

        if (request.MinimumCompletedBacktests <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.MinimumCompletedBacktestsOutOfRange());
        }

        if (request.MaxActiveParentJobs <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.MaxActiveParentJobsOutOfRange());
        }

        if (request.MaxAttempts <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                Resources.ProviderCatalog.MaxAttemptsOutOfRange());
        }

        // Numeric casts can produce enum values with no defined member; these two checks reject
        // them.
        ValidateDefinedEnum(request.OptimizationStrategy, Resources.ProviderCatalog.OptimizationStrategyName());
        ValidateDefinedEnum(request.TargetMetric, Resources.ProviderCatalog.TargetMetricName());
    }

    /// <summary>
    /// Returns one stable, newest-first catalogue page.
    /// </summary>
    public WalkForwardBatchCatalogPageResponse GetCatalogPage(
        string? cursor = null,
        int pageSize = DefaultPageSize)
    {
        // Page size is checked before any disk or lock work.
        if (pageSize is <= 0 or > MaximumPageSize)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pageSize),
                $"{Resources.ProviderCatalog.PageSizeOutOfRangePrefix()}{MaximumPageSize}{Resources.ProviderCatalog.MessageSuffix()}");
        }

        // Without a cursor the catalogue is rescanned from disk and the first page comes from a
        // fresh ordering. A snapshot of the whole ordered list is kept only when more entries
        // exist than fit the page, and every later page comes from that snapshot, so batches added
        // or removed on disk afterwards do not shift page boundaries for that caller.
        if (string.IsNullOrWhiteSpace(cursor))
        {
            RefreshCatalog();
            lock (_catalogSync)
            {
                // One timestamp drives both pruning and the new snapshot's expiry, which is
                // capturedAt plus the TTL.
                var capturedAt = _timeProvider.GetUtcNow();
                PruneExpiredSnapshots(capturedAt);

                // Newest first by StartedAt, with ties broken by ordinal batch id, giving each
                // snapshot a fixed order to page through.
                var entries = _archiveIndex.Values
                    .Select(static entry => entry.Entry)
                    .OrderByDescending(static entry => entry.StartedAt)
                    .ThenBy(static entry => entry.BatchId, StringComparer.Ordinal)
                    .ToList();
                var firstPage = entries
                    .Take(pageSize)
                    .ToList();
                string? nextCursor = null;
                // Example: 250 entries with pageSize 100 serve entries 0 to 99 and store a
                // snapshot whose cursor points at entry 99; with 80 entries the page holds them
                // all, no snapshot is stored and NextCursor stays null.
                if (firstPage.Count < entries.Count)
                {
                    EvictOldestSnapshots();
                    var snapshotId = Guid.NewGuid();
                    var snapshot = CatalogSnapshot.Create(
                        snapshotId.ToString("N", CultureInfo.InvariantCulture),
                        capturedAt + _catalogSnapshotTtl,
                        entries);
                    _snapshots.Add(snapshot.Id, snapshot);
                    nextCursor = EncodeCursor(snapshot.Id, firstPage[firstPage.Count - 1]);
                }

                return new WalkForwardBatchCatalogPageResponse
                {
                    SchemaVersion = CurrentSchemaVersion,
                    Cursor = null,
                    NextCursor = nextCursor,
                    PageSize = pageSize,
                    TotalBatches = entries.Count,
                    Items = firstPage,
                };
            }
        }

        // A malformed cursor fails here with ArgumentException before the lock is taken.
        var decoded = DecodeCursor(cursor);
        lock (_catalogSync)
        {
            var now = _timeProvider.GetUtcNow();
            PruneExpiredSnapshots(now);
            // A snapshot that has expired or been evicted cannot be rebuilt; the caller must start
            // again from the first page.
            if (!_snapshots.TryGetValue(decoded.SnapshotId, out var retainedSnapshot))
            {
                throw new ArgumentException(
                    "walk_forward_batch_catalog_cursor_expired",
                    nameof(cursor));
            }

            // The cursor's batch id must exist in this snapshot and its StartedAt ticks must match
            // the stored entry's UTC ticks, so a cursor whose fields do not belong together in
            // this snapshot is refused as inconsistent.
            if (!retainedSnapshot.IndexByBatchId.TryGetValue(decoded.BatchId, out var boundaryIndex))
            {
                throw new ArgumentException(
                    "walk_forward_batch_catalog_cursor_inconsistent",
                    nameof(cursor));
            }

            var boundaryStartedAt = retainedSnapshot.Items[boundaryIndex].StartedAt.ToUniversalTime();
            if (boundaryStartedAt.Ticks != decoded.StartedAtUtcTicks)
            {
                throw new ArgumentException(
                    "walk_forward_batch_catalog_cursor_inconsistent",
                    nameof(cursor));
            }

            // Paging resumes just after the boundary item. Example with 250 items and pageSize
            // 100: boundary 99 returns items 100 to 199, and 200 < 250 yields a cursor on item
            // 199; boundary 199 returns items 200 to 249, and 250 is not below 250, so NextCursor
            // is null. When the boundary is the last item the page is empty and the condition is
            // false, so items[items.Count - 1] is never read.
            var items = retainedSnapshot.Items
                .Skip(boundaryIndex + 1)
                .Take(pageSize)
                .ToList();
            return new WalkForwardBatchCatalogPageResponse
            {
                SchemaVersion = CurrentSchemaVersion,
                Cursor = cursor,
                NextCursor = boundaryIndex + 1 + items.Count < retainedSnapshot.Items.Count
                    ? EncodeCursor(retainedSnapshot.Id, items[items.Count - 1])
                    : null,
                PageSize = pageSize,
                TotalBatches = retainedSnapshot.Items.Count,
                Items = items,
            };
        }
    }

    /// <summary>Updates a non-terminal batch's runtime limit without changing content.</summary>
    public WalkForwardBatchStatusResponse? UpdateRuntime(
        string batchId,
        WalkForwardBatchRuntimeUpdateRequest request)
    {
        // The whole update runs inside the batch mutation scope.
        using (EnterBatchMutationScope())
        {
            // With no live runner the stored status decides: a terminal batch throws, otherwise
            // the stored status is returned unchanged and the request is neither validated nor
            // applied.
            if (!_runtimes.TryGetValue(batchId, out var runner))
            {
                var cachedStatus = LoadStatus(batchId);
                if (cachedStatus is not null && IsTerminalStatus(cachedStatus.Status))
                {
                    throw new InvalidOperationException(
                        Resources.ProviderCatalog.BatchMessagePrefix() + batchId
                        + Resources.ProviderCatalog.TerminalConfigurationImmutableSuffix());
                }

                return cachedStatus;
            }

            // Terminal state is checked before the request, so a finished batch reports
            // immutability even when the requested limit is invalid.
            lock (runner.Gate)
            {
                if (IsTerminalStatus(runner.Status))
                {
                    throw new InvalidOperationException(
                        Resources.ProviderCatalog.BatchMessagePrefix() + batchId
                        + Resources.ProviderCatalog.TerminalConfigurationImmutableSuffix());
                }

                if (request.MaxActiveParentJobs is null || request.MaxActiveParentJobs <= 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(request),
                        Resources.ProviderCatalog.MaxActiveParentJobsOutOfRange());
                }

                // The limit is set, logged as an event and written to disk while the gate is still
                // held, so no other gate holder can see the new limit before it is written.
                runner.MaxActiveParentJobs = request.MaxActiveParentJobs.Value;
                AddEvent(
                    runner,
                    Resources.ProviderCatalog.EventLevelInfo(),
                    Resources.ProviderCatalog.RuntimeUpdatedEventCode(),
                    $"{Resources.ProviderCatalog.RuntimeUpdatedMessagePrefix()}{runner.MaxActiveParentJobs}{Resources.ProviderCatalog.MessageSuffix()}",
                    null);
                PersistRunner(runner);
            }

            // StartRunner returns at once if a runner loop is active or the runner is retired, so
            // this only restarts an idle runner; the returned status comes from LoadStatus
            // afterwards.
            StartRunner(runner);
            return LoadStatus(batchId);
        }
    }

    /// <summary>
    /// Returns false for a runner that is already terminal; otherwise it marks the batch
    /// cancelling, cancels queued items at once, persists, and then asks the engine to cancel the
    /// running jobs. The in-memory state is captured first and restored if every persist attempt
    /// fails, so memory never claims a cancellation that was not written; the exception then
    /// reaches the caller.
    /// </summary>
    private bool CancelRunner(BatchRunner runner)
    {
        List<string> runningJobIds;
        lock (runner.Gate)
        {
            if (runner.IsTerminal())
            {
                return false;
            }

            var previousState = CaptureRunnerState(runner);
            runner.Status = Resources.ProviderCatalog.BatchStatusCancelling();
            // The batch is not finished until its running items report back, so any earlier
            // completion time is cleared.
            runner.CompletedAt = null;
            foreach (var item in runner.Items.Where(
                static item => item.Status == Resources.ProviderCatalog.StatusQueued()))
            {
                item.Status = Resources.ProviderCatalog.StatusCancelled();
                item.CompletedAt = DateTime.UtcNow;
                item.Error = Resources.ProviderCatalog.CancelledBeforeStart();
            }

            // Only running items that have a walk-forward id are sent to the engine; queued items
            // were settled above without touching it.
            runningJobIds = runner.Items
                .Where(static item => item.Status == Resources.ProviderCatalog.StatusRunning()
                    && !string.IsNullOrWhiteSpace(item.WalkForwardId))
                .Select(static item => item.WalkForwardId!)
                .ToList();
            AddEvent(
                runner,
                Resources.ProviderCatalog.EventLevelWarning(),
                Resources.ProviderCatalog.CancellationRequestedEventCode(),
                Resources.ProviderCatalog.CancellationRequestedMessage(),
                null);
            // When no item was running, every item is now finished, and RefreshBatchStatus can
            // settle the batch to Cancelled before the write, provided runner.IsActive() holds.
            RefreshBatchStatus(runner);
            try
            {
                PersistWithRetries(runner);
            }
            catch
            {
                RestoreRunnerState(runner, previousState);
                throw;
            }
        }

        // Signalling and engine cancellation happen after the gate is released, so these calls
        // never run while the gate is held; StartRunner then starts a runner loop if none is
        // active.
        runner.SignalChange();
        foreach (var walkForwardId in runningJobIds)
        {
            _walkForwardService.CancelJob(walkForwardId);
        }

        StartRunner(runner);
        return true;
    }

    /// <summary>
    /// Tries PersistRunner up to three times with no delay between attempts, logging a warning
    /// after the first and second failures. After the third failure it throws IOException wrapping
    /// all three exceptions in an AggregateException. A later attempt writes again because
    /// PersistedRevision only advances after a successful write.
    /// </summary>
    private void PersistWithRetries(BatchRunner runner)
    {
        var failures = new List<Exception>(3);
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                PersistRunner(runner);
                return;
            }
            catch (Exception exception)
            {
                failures.Add(exception);
                if (attempt < 3)
                {
                    _logger.LogWarning(
                        exception,
                        Resources.ProviderCatalog.PersistRetryWarning(),
                        runner.BatchId,
                        attempt,
                        3);
                }
            }
        }

        throw new IOException(
            $"{Resources.ProviderCatalog.BatchMessagePrefix()}{runner.BatchId}{Resources.ProviderCatalog.PersistFailedAttemptsPrefix()}{3}{Resources.ProviderCatalog.PersistFailedSuffix()}",
            new AggregateException(failures));
    }

    /// <summary>
    /// Re-queues one failed or cancelled item and returns the status built from memory; an unknown
    /// item id gives null, and a cancelling batch or an item in any other status throws.
    /// </summary>
    private WalkForwardBatchStatusResponse? RetryItem(BatchRunner runner, string itemId)
    {
        if (runner.Status == Resources.ProviderCatalog.BatchStatusCancelling())
        {
            throw new InvalidOperationException(
                Resources.ProviderCatalog.BatchMessagePrefix() + runner.BatchId
                + Resources.ProviderCatalog.BatchCancellingSuffix());
        }

        var item = runner.Items.FirstOrDefault(candidate => candidate.ItemId == itemId);
        if (item is null)
        {
            return null;
        }

        var status = item.Status;
        if (status != Resources.ProviderCatalog.StatusFailed()
            && status != Resources.ProviderCatalog.StatusCancelled())
        {
            throw new InvalidOperationException(
                $"{Resources.ProviderCatalog.ItemMessagePrefix()}{itemId}{Resources.ProviderCatalog.ItemNotRetryableStatusInfix()}{item.Status}{Resources.ProviderCatalog.ItemNotRetryableSuffix()}");
        }

        // An item stopped before using its allowance keeps it; otherwise exactly one more attempt
        // is granted. Example: Attempt 1 of 3 keeps 3, Attempt 3 of 3 becomes 4. checked makes an
        // attempt count at int.MaxValue throw OverflowException instead of wrapping.
        var authorizedAttempts = item.Attempt < item.AuthorizedAttempts
            ? item.AuthorizedAttempts
            : checked(item.Attempt + 1);
        // Any cached summary for this batch is invalidated before the item is changed.
        InvalidateSummary(runner.BatchId);
        item.AuthorizedAttempts = authorizedAttempts;
        ArchiveAttempt(item);
        ResetForRetry(item, null);
        // Raising the revision makes Revision differ from PersistedRevision, so the next
        // PersistRunner writes this change instead of skipping it.
        runner.BumpRevision();
        // The batch returns to queued and drops its error and completion time, so it is no longer
        // terminal.
        runner.Status = Resources.ProviderCatalog.StatusQueued();
        runner.Error = null;
        runner.CompletedAt = null;
        AddEvent(
            runner,
            Resources.ProviderCatalog.EventLevelInfo(),
            Resources.ProviderCatalog.RetryQueuedEventCode(),
            Resources.ProviderCatalog.RetryQueuedMessagePrefix() + item.Algorithm + Resources.ProviderCatalog.MessageSuffix(),
            item.ItemId);
        return BuildStatus(runner);
    }

    /// <summary>
    /// Writes Markdown and JSON summaries for a terminal batch and returns the summary; null when
    /// the batch is unknown.
    /// </summary>
    public WalkForwardBatchSummaryResponse? GenerateSummary(string batchId)
    {
        using (EnterBatchMutationScope())
        {
            var status = GetStatus(batchId);
            if (status is null)
            {
                return null;
            }

            // Checked here as a quick rejection and again under _summarySync, where the status is
            // reloaded so the summary reflects the latest stored revision.
            if (!IsTerminalStatus(status.Status))
            {
                throw new InvalidOperationException(
                    Resources.ProviderCatalog.BatchMessagePrefix() + batchId
                    + Resources.ProviderCatalog.SummaryNotTerminalSuffix());
            }

            var summaryDirectory = GetBatchDirectory(batchId);
            Directory.CreateDirectory(summaryDirectory);
            lock (_summarySync)
            {
                status = LoadStatus(batchId)
                    ?? throw new InvalidDataException(
                        Resources.ProviderCatalog.BatchMessagePrefix() + batchId
                        + Resources.ProviderCatalog.StatusMissingSuffix());
                if (!IsTerminalStatus(status.Status))
                {
                    throw new InvalidOperationException(
                        Resources.ProviderCatalog.BatchMessagePrefix() + batchId
                        + Resources.ProviderCatalog.SummaryNotTerminalSuffix());
                }

                // GeneratedAt comes from DateTime.UtcNow, which has Kind Utc as ValidateSummary
                // requires, and items are cloned so the summary shares no item objects with the
                // loaded status.
                var summary = new WalkForwardBatchSummaryResponse
                {
                    SchemaVersion = CurrentSchemaVersion,
                    BatchId = batchId,
                    BatchRevision = status.Revision,
                    GeneratedAt = DateTime.UtcNow,
                    JsonPath = Path.Combine(summaryDirectory, Resources.ProviderCatalog.SummaryJsonFileName()),
                    MarkdownPath = Path.Combine(summaryDirectory, Resources.ProviderCatalog.SummaryMarkdownFileName()),
                    CompletedItems = status.CompletedItems,
                    FailedItems = status.FailedItems,
                    Items = status.Items.Select(CloneItemStatus).ToList(),
                };
                // The Markdown file is written before the JSON file, each through WriteAtomically.
                WriteAtomically(summary.MarkdownPath, RenderMarkdown(summary));
                var json = WelvoroJsonSerializer.Serialize(summary, JsonOptions);
                WriteAtomically(summary.JsonPath, json);
                return summary;
            }
        }
    }

    /// <summary>
    /// Starts a background loop only when the runner is neither retired nor already running. The
    /// active flag and a fresh generation number are set under the gate, so two concurrent calls
    /// cannot both start a loop; the generation is passed to RunBatchAsync with each start.
    /// </summary>
    private void StartRunner(BatchRunner runner)
    {
        long generation;
        lock (runner.Gate)
        {
            if (runner.Retired || runner.RunnerActive)
            {
                return;
            }

            runner.RunnerActive = true;
            generation = ++runner.RunnerGeneration;
        }

        // The task is registered under _recoverySync so shutdown can wait for it.
        var runnerTask = Task.Run(() => RunBatchAsync(runner, generation));
        lock (_recoverySync)
        {
            TrackBackgroundTask(runnerTask);
        }
    }

    /// <summary>
    /// Starts a new attempt: the attempt count rises first so the new walk-forward id embeds it,
    /// and a fresh GUID makes each attempt's id distinct. Progress, window counters and the
    /// previous error are reset so nothing from an earlier attempt carries into the new one.
    /// </summary>
    private void StartItem(BatchRunner runner, BatchItem item)
    {
        item.Attempt++;
        item.StartedAt = DateTime.UtcNow;
        item.CompletedAt = null;
        item.Status = Resources.ProviderCatalog.StatusRunning();
        item.ProgressPercent = 0d;
        item.WalkForwardId = Resources.ProviderCatalog.WalkForwardIdPrefix()
            + item.Attempt.ToString(Resources.ProviderCatalog.AttemptFormat())
            + Resources.ProviderCatalog.WalkForwardIdSeparator()
            + Guid.NewGuid().ToString("N");
        item.CurrentWindow = 0;
        item.TotalWindows = 0;
        item.Error = null;
        AddEvent(
            runner,
            Resources.ProviderCatalog.EventLevelInfo(),
            Resources.ProviderCatalog.ItemStartedEventCode(),
            $"{Resources.ProviderCatalog.ItemStartedMessagePrefix()}{item.Attempt}{Resources.ProviderCatalog.AttemptSeparator()}{item.AuthorizedAttempts}{Resources.ProviderCatalog.AlgorithmInfix()}{item.Algorithm}{Resources.ProviderCatalog.WalkForwardIdInfix()}{item.WalkForwardId}{Resources.ProviderCatalog.MessageSuffix()}",
            item.ItemId);
    }

    /// <summary>
    /// Accepts only completed, failed or cancelled and throws InvalidDataException for anything
    /// else; PollItem passes job.Status.ToString(), so the enum names must match these strings
    /// exactly.
    /// </summary>
    private void CompleteItem(
        BatchRunner runner,
        BatchItem item,
        string status,
        string? error,
        DateTime completedAt)
    {
        if (status != Resources.ProviderCatalog.StatusCompleted()
            && status != Resources.ProviderCatalog.StatusFailed()
            && status != Resources.ProviderCatalog.StatusCancelled())
        {
            throw new InvalidDataException(
                $"{Resources.ProviderCatalog.ItemMessagePrefix()}{item.ItemId}{Resources.ProviderCatalog.UnknownItemStatusInfix()}{status}{Resources.ProviderCatalog.UnknownItemStatusSuffix()}");
        }

        var failed = status == Resources.ProviderCatalog.StatusFailed();
        // A failure with attempts left is archived and reset for retry instead of finishing the
        // item. Example with AuthorizedAttempts 3: failing on attempt 1 or 2 retries, while
        // failing on attempt 3 finishes the item as failed and raises the attempts-exhausted
        // event.
        if (failed && item.Attempt < item.AuthorizedAttempts)
        {
            ArchiveAttempt(item);
            ResetForRetry(
                item,
                error ?? $"{Resources.ProviderCatalog.RetryReasonPrefix()}{item.Attempt}{Resources.ProviderCatalog.RetryReasonSuffix()}");
            AddEvent(
                runner,
                Resources.ProviderCatalog.EventLevelWarning(),
                Resources.ProviderCatalog.ItemRetryEventCode(),
                $"{item.Algorithm}{Resources.ProviderCatalog.ItemRetryAttemptInfix()}{item.Attempt}{Resources.ProviderCatalog.AttemptSeparator()}{item.AuthorizedAttempts}{Resources.ProviderCatalog.ItemRetryMessageSuffix()}",
                item.ItemId);
            return;
        }

        item.Status = status;
        item.CompletedAt = completedAt;
        // Completed clears the error; a failure without detail gets a composed message naming the
        // walk-forward id; a cancellation keeps whatever error was passed, which may be null.
        item.Error = status == Resources.ProviderCatalog.StatusCompleted()
            ? null
            : failed && string.IsNullOrWhiteSpace(error)
                ? Resources.ProviderCatalog.MissingFailureDetailPrefix()
                    + (item.WalkForwardId ?? Resources.ProviderCatalog.UnknownWalkForwardId())
                    + Resources.ProviderCatalog.MissingFailureDetailSuffix()
                : error;
        AddEvent(
            runner,
            status == Resources.ProviderCatalog.StatusCompleted()
                ? Resources.ProviderCatalog.EventLevelInfo()
                : Resources.ProviderCatalog.EventLevelWarning(),
            failed && item.Attempt >= item.AuthorizedAttempts
                ? Resources.ProviderCatalog.ItemAttemptsExhaustedEventCode()
                : Resources.ProviderCatalog.ItemFinishedEventCode(),
            item.Algorithm + Resources.ProviderCatalog.ItemFinishedStatusInfix() + item.Status + Resources.ProviderCatalog.MessageSuffix(),
            item.ItemId);
    }

    /// <summary>
    /// Builds a status snapshot from memory. Progress counts finished items of any outcome: 10
    /// items with 3 completed, 1 failed and 1 cancelled report 50 percent, and an empty batch
    /// reports 0 rather than dividing by zero. Only the newest 100 events are included;
    /// runner.Events itself is not trimmed.
    /// </summary>
    private WalkForwardBatchStatusResponse BuildStatus(BatchRunner runner)
    {
        var items = runner.Items.Select(static item => item.ToStatus()).ToList();
        var finished = items.Count(static item => item.Status == Resources.ProviderCatalog.StatusCompleted()
            || item.Status == Resources.ProviderCatalog.StatusFailed()
            || item.Status == Resources.ProviderCatalog.StatusCancelled());
        return new WalkForwardBatchStatusResponse
        {
            SchemaVersion = CurrentSchemaVersion,
            Revision = runner.Revision,
            BatchId = runner.BatchId,
            Status = runner.Status,
            Error = runner.Error,
            BatchName = runner.BatchName,
            StartedAt = runner.StartedAt,
            CompletedAt = runner.CompletedAt,
            MaxActiveParentJobs = runner.MaxActiveParentJobs,
            MaxAttempts = runner.MaxAttempts,
            PendingItems = items.Count(static item => item.Status == Resources.ProviderCatalog.StatusQueued()),
            RunningItems = items.Count(static item => item.Status == Resources.ProviderCatalog.StatusRunning()),
            CompletedItems = items.Count(static item => item.Status == Resources.ProviderCatalog.StatusCompleted()),
            FailedItems = items.Count(static item => item.Status == Resources.ProviderCatalog.StatusFailed()),
            CancelledItems = items.Count(static item => item.Status == Resources.ProviderCatalog.StatusCancelled()),
            TotalItems = items.Count,
            ProgressPercent = items.Count == 0 ? 0d : (double)finished / items.Count * 100d,
            Items = items,
            Events = runner.Events
                .OrderByDescending(static entry => entry.Timestamp)
                .Take(100)
                .ToList(),
        };
    }

    /// <summary>
    /// Nothing is written when the persisted revision already matches, so repeated calls without
    /// changes do no file work.
    /// </summary>
    private void PersistRunner(BatchRunner runner, Action? onDurableCommit = null)
    {
        if (runner.PersistedRevision == runner.Revision)
        {
            return;
        }

        var batchDirectory = GetBatchDirectory(runner.BatchId);
        Directory.CreateDirectory(batchDirectory);
        var statusPath = Path.Combine(batchDirectory, Resources.ProviderCatalog.StatusFileName());
        var status = BuildStatus(runner);
        // The status is validated and offered to the hook before the write, so an invalid snapshot
        // or a throwing hook leaves the previous file in place.
        ValidateStatus(status, runner.BatchId, batchDirectory);
        _beforeSnapshotPersist?.Invoke(status);
        WriteAtomically(statusPath, WelvoroJsonSerializer.Serialize(status, JsonOptions));
        // PersistedRevision advances only after the write succeeds; onDurableCommit runs next,
        // then the catalogue index is updated from the status just written.
        runner.PersistedRevision = runner.Revision;
        onDurableCommit?.Invoke();
        IndexCatalogEntry(status, statusPath);
    }

    /// <summary>
    /// Restores a runner from a stored status, overwriting batch fields, events and each item's
    /// attempt state while keeping item identities. Events are stored newest first and capped at
    /// 100, so they are re-sorted oldest first and at most 100 come back.
    /// </summary>
    private static void ApplySnapshot(
        BatchRunner runner,
        WalkForwardBatchStatusResponse status,
        long persistedRevision)
    {
        runner.Status = status.Status;
        runner.Error = status.Error;
        runner.CompletedAt = status.CompletedAt;
        runner.Revision = status.Revision;
        runner.PersistedRevision = persistedRevision;
        runner.Events.Clear();
        runner.Events.AddRange(status.Events.OrderBy(static entry => entry.Timestamp));
        // ToDictionary throws on duplicate item ids, and the lookup below throws
        // KeyNotFoundException for a runner item absent from the status; stored items unknown to
        // the runner are ignored.
        var persistedItems = status.Items.ToDictionary(
            static item => item.ItemId,
            StringComparer.Ordinal);
        foreach (var item in runner.Items)
        {
            var persisted = persistedItems[item.ItemId];
            item.Status = persisted.Status;
            item.WalkForwardId = persisted.WalkForwardId;
            item.Attempt = persisted.Attempt;
            item.AuthorizedAttempts = persisted.AuthorizedAttempts;
            item.StartedAt = persisted.StartedAt;
            item.CompletedAt = persisted.CompletedAt;
            item.ProgressPercent = persisted.ProgressPercent;
            item.CurrentWindow = persisted.CurrentWindow;
            item.TotalWindows = persisted.TotalWindows;
            item.Error = persisted.Error;
            // The list of earlier walk-forward ids is replaced, not merged.
            item.PreviousWalkForwardIds.Clear();
            item.PreviousWalkForwardIds.AddRange(persisted.PreviousWalkForwardIds);
        }
    }

    /// <summary>
    /// Rescans the batch root and brings the index in line with disk. A directory whose record
    /// stamp matches the indexed one is skipped without reloading; a directory with no status file,
    /// or whose status cannot be loaded, aborts the whole refresh with InvalidDataException.
    /// </summary>
    private void RefreshCatalog()
    {
        if (!Directory.Exists(_rootPath))
        {
            return;
        }

        var discovered = new HashSet<string>(StringComparer.Ordinal);
        foreach (var batchDirectory in Directory.EnumerateDirectories(_rootPath))
        {
            var batchId = Path.GetFileName(batchDirectory);
            discovered.Add(batchId);
            var statusPath = Path.Combine(batchDirectory, Resources.ProviderCatalog.StatusFileName());
            if (!File.Exists(statusPath))
            {
                throw new InvalidDataException(
                    Resources.ProviderCatalog.CatalogMessagePrefix() + batchDirectory
                    + Resources.ProviderCatalog.StatusFileMissingSuffix());
            }

            var record = ReadBatchRecord(statusPath);
            // The lock is held only for the stamp comparison, so file reads happen outside it.
            lock (_catalogSync)
            {
                if (_archiveIndex.TryGetValue(batchId, out var entry) && entry.Stamp == record)
                {
                    continue;
                }
            }

            var status = LoadStatus(batchId)
                ?? throw new InvalidDataException(
                    Resources.ProviderCatalog.CatalogMessagePrefix() + batchDirectory
                    + Resources.ProviderCatalog.StatusUnreadableSuffix());
            IndexCatalogEntry(status, statusPath);
        }

        // Entries whose directories have disappeared are removed, so deleted batches drop out of
        // the next first page.
        lock (_catalogSync)
        {
            foreach (var staleBatchId in _archiveIndex.Keys
                .Where(id => !discovered.Contains(id))
                .ToList())
            {
                _archiveIndex.Remove(staleBatchId);
            }
        }
    }

    /// <summary>
    /// Turns a URL-safe cursor back into its parts: '-' and '_' become '+' and '/', and padding is
    /// restored. Example: a 10-character cursor pads to (10 + 3) / 4 * 4 = 12 characters, adding
    /// two '='.
    /// </summary>
    private static CursorToken DecodeCursor(string cursor)
    {
        try
        {
            var encoded = cursor.Replace('-', '+').Replace('_', '/');
            encoded = encoded.PadRight((encoded.Length + 3) / 4 * 4, '=');
            // At most four parts are split off, so a batch id containing '|' stays whole in the
            // last part.
            var parts = Encoding.UTF8.GetString(Convert.FromBase64String(encoded))
                .Split('|', 4, StringSplitOptions.None);
            // Requires the expected version, a 32-character snapshot id like those from Guid's "N"
            // format, positive ticks written with digits only (NumberStyles.None allows no sign or
            // whitespace) and a non-blank batch id.
            if (parts.Length != 4
                || parts[0] != Resources.ProviderCatalog.CursorVersion()
                || parts[1].Length != 32
                || !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var startedAtTicks)
                || startedAtTicks <= 0
                || string.IsNullOrWhiteSpace(parts[3]))
            {
                throw new FormatException();
            }

            return new CursorToken(parts[1], startedAtTicks, parts[3]);
        }
        catch (Exception exception)
            when (exception is FormatException or ArgumentException)
        {
            // Base64 and text decoding failures surface as FormatException or ArgumentException
            // and are reported uniformly as an invalid-cursor ArgumentException that carries the
            // original as its inner exception.
            throw new ArgumentException(
                Resources.ProviderCatalog.InvalidCursor(),
                nameof(cursor),
                exception);
        }
    }

    /// <summary>
    /// Advances one item by one poll. The engine's job record is consulted first and a terminal job
    /// completes the item; otherwise the result is fetched, and a terminal result completes the
    /// item while a non-terminal one updates progress. Only when neither a job nor a result exists
    /// for a running item is the job treated as lost.
    /// </summary>
    private void PollItem(BatchRunner runner, BatchItem item)
    {
        WalkForwardResultResponse? result = null;
        WalkForwardJob? job = null;
        if (!string.IsNullOrWhiteSpace(item.WalkForwardId))
        {
            job = _walkForwardService.GetJob(item.WalkForwardId);
            var jobStatus = job?.Status;
            if (job is not null
                && jobStatus is WalkForwardJobStatus.Completed or WalkForwardJobStatus.Failed or WalkForwardJobStatus.Cancelled)
            {
                ApplyWarnings(runner, item, job.Warnings);
                CompleteItem(
                    runner,
                    item,
                    job.Status.ToString(),
                    job.Error,
                    job.CompletedAt ?? DateTime.UtcNow);
                return;
            }

            // The asynchronous result lookup is waited on synchronously, blocking the calling
            // thread until it returns.
            result = _walkForwardService.GetResultAsync(item.WalkForwardId).GetAwaiter().GetResult();
        }

        var resultStatus = result?.Status;
        var resultTerminal = resultStatus == Resources.ProviderCatalog.StatusCompleted()
            || resultStatus == Resources.ProviderCatalog.StatusFailed()
            || resultStatus == Resources.ProviderCatalog.StatusCancelled();
        if (result is not null && resultTerminal)
        {
            // Only the window total is taken from a terminal result; CurrentWindow keeps its last
            // polled value.
            item.TotalWindows = result.TotalWindows;
            ApplyWarnings(runner, item, result.Warnings);
            CompleteItem(
                runner,
                item,
                result.Status,
                result.Error,
                result.CompletedAt ?? DateTime.UtcNow);
            return;
        }

        if (result is not null)
        {
            // A result with no windows counts as 100 percent; otherwise 3 of 8 windows gives 37.5.
            item.ProgressPercent = result.TotalWindows == 0
                ? 100d
                : (double)result.CompletedWindows / result.TotalWindows * 100d;
            item.CurrentWindow = result.CompletedWindows;
            return;
        }

        // A known job without a result is still in progress, and an item that is not running has
        // nothing to lose, so both wait for the next poll.
        if (job is not null || item.Status != Resources.ProviderCatalog.StatusRunning())
        {
            return;
        }

        AddEvent(
            runner,
            Resources.ProviderCatalog.EventLevelWarning(),
            Resources.ProviderCatalog.JobLostEventCode(),
            $"{Resources.ProviderCatalog.JobLostMessagePrefix()}{item.Attempt}{Resources.ProviderCatalog.AttemptSeparator()}{item.AuthorizedAttempts}{Resources.ProviderCatalog.AlgorithmInfix()}{item.Algorithm}{Resources.ProviderCatalog.MessageSuffix()}",
            item.ItemId);
        var previousWalkForwardId = item.WalkForwardId;
        // A lost job is retried while attempts remain; the retry message names Attempt + 1 as the
        // next attempt.
        if (item.Attempt < item.AuthorizedAttempts)
        {
            ArchiveAttempt(item);
            ResetForRetry(
                item,
                $"{Resources.ProviderCatalog.LostJobRetryPrefix()}{previousWalkForwardId ?? Resources.ProviderCatalog.UnknownWalkForwardId()}{Resources.ProviderCatalog.LostJobRetryInfix()}{item.Attempt + 1}{Resources.ProviderCatalog.AttemptSeparator()}{item.AuthorizedAttempts}{Resources.ProviderCatalog.MessageSuffix()}");
            AddEvent(
                runner,
                Resources.ProviderCatalog.EventLevelWarning(),
                Resources.ProviderCatalog.JobRetryEventCode(),
                $"{Resources.ProviderCatalog.JobRetryMessagePrefix()}{item.Algorithm}{Resources.ProviderCatalog.JobRetryAttemptInfix()}{item.Attempt}{Resources.ProviderCatalog.AttemptSeparator()}{item.AuthorizedAttempts}{Resources.ProviderCatalog.MessageSuffix()}",
                item.ItemId);
            return;
        }

        // With no attempts left the item fails at once and an error-level event is recorded.
        item.Status = Resources.ProviderCatalog.StatusFailed();
        item.CompletedAt = DateTime.UtcNow;
        item.Error = $"{Resources.ProviderCatalog.AttemptsExhaustedPrefix()}{item.Attempt}{Resources.ProviderCatalog.AttemptSeparator()}{item.AuthorizedAttempts}{Resources.ProviderCatalog.AttemptsExhaustedSuffix()}";
        AddEvent(
            runner,
            Resources.ProviderCatalog.EventLevelError(),
            Resources.ProviderCatalog.JobFailedEventCode(),
            item.Algorithm + Resources.ProviderCatalog.JobFailedMessageSuffix(),
            item.ItemId);
    }

    /// <summary>
    /// Settles the batch only once every item has finished and runner.IsActive() holds. A
    /// cancelling batch, or one whose items were all cancelled, becomes cancelled; all completed
    /// gives completed; any other mix with completions gives completed-with-failures, even
    /// completed plus cancelled with no failures; no completions gives failed with the first
    /// non-blank item error or a default. Example: 3 completed and 2 cancelled gives
    /// completed-with-failures. An empty item list counts as all cancelled.
    /// </summary>
    private static void RefreshBatchStatus(BatchRunner runner)
    {
        if (!runner.Items.All(static item => item.Status == Resources.ProviderCatalog.StatusCompleted()
                || item.Status == Resources.ProviderCatalog.StatusFailed()
                || item.Status == Resources.ProviderCatalog.StatusCancelled())
            || !runner.IsActive())
        {
            return;
        }

        var completed = runner.Items.Count(static item => item.Status == Resources.ProviderCatalog.StatusCompleted());
        var failed = runner.Items.Count(static item => item.Status == Resources.ProviderCatalog.StatusFailed());
        var cancelled = runner.Items.Count(static item => item.Status == Resources.ProviderCatalog.StatusCancelled());
        if (runner.Status == Resources.ProviderCatalog.BatchStatusCancelling()
            || cancelled == runner.Items.Count)
        {
            runner.Status = Resources.ProviderCatalog.StatusCancelled();
            runner.Error = null;
        }
        else if (completed == runner.Items.Count)
        {
            runner.Status = Resources.ProviderCatalog.StatusCompleted();
            runner.Error = null;
        }
        else if (completed > 0)
        {
            runner.Status = Resources.ProviderCatalog.BatchStatusCompletedWithFailures();
            runner.Error = null;
        }
        else
        {
            runner.Status = Resources.ProviderCatalog.StatusFailed();
            runner.Error = runner.Items
                .Where(static item => item.Status == Resources.ProviderCatalog.StatusFailed())
                .Select(static item => item.Error)
                .FirstOrDefault(static error => !string.IsNullOrWhiteSpace(error))
                ?? Resources.ProviderCatalog.DefaultFailureMessage();
        }

        runner.CompletedAt = DateTime.UtcNow;
        // The event level is warning whenever any item failed, even when the batch also completed
        // items.
        AddEvent(
            runner,
            failed == 0 ? Resources.ProviderCatalog.EventLevelInfo() : Resources.ProviderCatalog.EventLevelWarning(),
            Resources.ProviderCatalog.BatchFinishedEventCode(),
            $"{Resources.ProviderCatalog.BatchFinishedCompletedPrefix()}{completed}{Resources.ProviderCatalog.FailedInfix()}{failed}{Resources.ProviderCatalog.CancelledInfix()}{cancelled}{Resources.ProviderCatalog.BatchFinishedSuffix()}",
            null);
    }

    /// <summary>
    /// Checks a loaded summary against the batch it claims to describe, throwing
    /// InvalidDataException on the first header or item problem.
    /// </summary>
    private static void ValidateSummary(
        WalkForwardBatchSummaryResponse summary,
        string batchId,
        string summaryDirectory)
    {
        var jsonPath = Path.Combine(summaryDirectory, Resources.ProviderCatalog.SummaryJsonFileName());
        var markdownPath = Path.Combine(summaryDirectory, Resources.ProviderCatalog.SummaryMarkdownFileName());
        // Both paths must equal the ones derived from the summary directory exactly, so a summary
        // copied from another directory is rejected; the completed and failed counts are recounted
        // from the items and must agree.
        if (summary.SchemaVersion != CurrentSchemaVersion
            || !string.Equals(summary.BatchId, batchId, StringComparison.Ordinal)
            || summary.BatchRevision <= 0
            || summary.GeneratedAt.Kind != DateTimeKind.Utc
            || !string.Equals(summary.JsonPath, jsonPath, StringComparison.Ordinal)
            || !string.Equals(summary.MarkdownPath, markdownPath, StringComparison.Ordinal)
            || summary.Items.Count == 0
            || summary.CompletedItems != summary.Items.Count(static item => item.Status == Resources.ProviderCatalog.StatusCompleted())
            || summary.FailedItems != summary.Items.Count(static item => item.Status == Resources.ProviderCatalog.StatusFailed()))
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.SummaryMessagePrefix() + batchId
                + Resources.ProviderCatalog.SummaryHeaderInvalidSuffix());
        }

        // Item ids must be non-blank and unique, each item needs a request and an algorithm, its
        // status must be in SummaryItemStatuses, and progress must be a finite value from 0 to
        // 100.
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in summary.Items)
        {
            if (string.IsNullOrWhiteSpace(item.ItemId)
                || !itemIds.Add(item.ItemId)
                || item.Request is null
                || string.IsNullOrWhiteSpace(item.Algorithm)
                || !SummaryItemStatuses.Contains(item.Status)
                || !double.IsFinite(item.ProgressPercent)
                || item.ProgressPercent is < 0d or > 100d)
            {
                throw new InvalidDataException(
                    Resources.ProviderCatalog.SummaryMessagePrefix() + batchId
                    + Resources.ProviderCatalog.SummaryItemInvalidSuffix());
            }
        }
    }

    /// <summary>
    /// Renders a Markdown table with one row per item; only the error cell passes through
    /// EscapeMarkdownCell, and the other values are inserted as they are.
    /// </summary>
    private static string RenderMarkdown(WalkForwardBatchSummaryResponse summary)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"{Resources.ProviderCatalog.MarkdownTitlePrefix()}{summary.BatchId}");
        builder.AppendLine();
        builder.AppendLine($"{Resources.ProviderCatalog.GeneratedAtPrefix()}{summary.GeneratedAt.ToString(Resources.ProviderCatalog.TimestampFormat())}");
        builder.AppendLine($"{Resources.ProviderCatalog.RevisionPrefix()}{summary.BatchRevision}");
        builder.AppendLine();
        builder.AppendLine(Resources.ProviderCatalog.TableHeader());
        builder.AppendLine(Resources.ProviderCatalog.TableSeparator());
        foreach (var item in summary.Items)
        {
            builder.AppendLine(
                $"{Resources.ProviderCatalog.TableRowPrefix()}{item.Algorithm}{Resources.ProviderCatalog.TableCellSeparator()}{item.Status}{Resources.ProviderCatalog.TableCellSeparator()}{item.WalkForwardId}{Resources.ProviderCatalog.TableCellSeparator()}{item.Attempt}{Resources.ProviderCatalog.TableCellSeparator()}{item.ProgressPercent.ToString(Resources.ProviderCatalog.ProgressFormat())}{Resources.ProviderCatalog.ErrorCellPrefix()}{EscapeMarkdownCell(item.Error)}{Resources.ProviderCatalog.TableRowSuffix()}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Turns each numeric strategy parameter into a search range around its current value and keeps
    /// the rest fixed. Keys are processed in case-insensitive order so the output order is stable.
    /// Position-sizing and execution-economics parameters stay fixed even when numeric.
    /// </summary>
    private static (List<ParameterRange> Ranges, Dictionary<string, object> FixedParameters) BuildParameterRanges(
        Dictionary<string, object> parameters,
        decimal rangeWidthPct)
    {
        var ranges = new List<ParameterRange>();
        var fixedParameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var widthFraction = rangeWidthPct / 100m;
        foreach (var pair in parameters.OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (StrategyOptimizationParameterFilter.IsPositionSizingParameter(pair.Key)
                || StrategyOptimizationParameterFilter.IsExecutionEconomicsParameter(pair.Key)
                || !TryGetDecimal(pair.Value, out var value))
            {
                fixedParameters[pair.Key] = NormalizeValue(pair.Value);
                continue;
            }

            // Example at 20 percent width: integer 14 gives scale 14 and delta 2.8, so 11.2 floors
            // to 11 and 16.8 ceils to 17; integer 0 uses scale 5 and the minimum delta 1, giving
            // -1 to 1; decimal 0.5 uses scale 1 and delta 0.2, giving 0.3 to 0.7.
            var integral = IsIntegral(pair.Value);
            var scale = Math.Max(Math.Abs(value), integral ? 5m : 1m);
            var delta = Math.Max(integral ? 1m : 0.01m, scale * widthFraction);
            var minimum = value - delta;
            var maximum = value + delta;
            if (integral)
            {
                minimum = Math.Floor(minimum);
                maximum = Math.Ceiling(maximum);
            }

            if (minimum == maximum)
            {
                maximum = minimum + (integral ? 1m : 0.1m);
            }

            // Integer ranges step by 1; a decimal step is a twentieth of the span rounded to four
            // places, never below 0.01, so 0.3 to 0.7 steps by round(0.4 / 20, 4) = 0.02.
            ranges.Add(new ParameterRange
            {
                Name = pair.Key,
                Min = minimum,
                Max = maximum,
                Step = integral ? 1m : Math.Max(0.01m, Math.Round((maximum - minimum) / 20m, 4)),
                ParameterType = integral
                    ? Resources.ProviderCatalog.IntegerParameterType()
                    : Resources.ProviderCatalog.DecimalParameterType(),
            });
        }

        return (ranges, fixedParameters);
    }

    /// <summary>
    /// Numeric strings count too, so a string parameter such as "14" becomes a number here while
    /// IsIntegral treats it as non-integral, giving it a decimal range.
    /// </summary>
    private static bool TryGetDecimal(object value, out decimal number)
    {
        value = NormalizeValue(value);
        switch (value)
        {
            case decimal decimalValue:
                number = decimalValue;
                return true;
            case int intValue:
                number = intValue;
                return true;
            case long longValue:
                number = longValue;
                return true;
            // Non-finite doubles and floats are refused, so NaN or infinity stays a fixed
            // parameter.
            case double doubleValue when double.IsFinite(doubleValue):
                number = (decimal)doubleValue;
                return true;
            case float floatValue when float.IsFinite(floatValue):
                number = (decimal)floatValue;
                return true;
            // Parsing uses the invariant culture with NumberStyles.Any, so thousands separators,
            // exponents and surrounding whitespace are accepted.
            case string text when decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed):
                number = parsed;
                return true;
            default:
                number = default;
                return false;
        }
    }

    /// <summary>
    /// Converts JsonElement values into plain CLR values and passes everything else through
    /// unchanged. Numbers take the narrowest fitting type: 14 becomes int, 3000000000 becomes long,
    /// 1.5 becomes decimal, and only values decimal cannot hold fall back to double.
    /// </summary>
    private static object NormalizeValue(object value)
    {
        if (value is not JsonElement element)
        {
            return value;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return element.GetString() ?? string.Empty;
            case JsonValueKind.Number:
                if (element.TryGetInt32(out var intValue))
                {
                    return intValue;
                }

                if (element.TryGetInt64(out var longValue))
                {
                    return longValue;
                }

                if (element.TryGetDecimal(out var decimalValue))
                {
                    return decimalValue;
                }

                return element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            // Objects, arrays and JSON null come back as their raw JSON text, so a JSON null
            // becomes the string "null".
            default:
                return element.GetRawText();
        }
    }

    /// <summary>
    /// Only integer CLR types count; decimal 14m and double 14.0 are non-integral and so get
    /// decimal ranges.
    /// </summary>
    private static bool IsIntegral(object value)
    {
        value = NormalizeValue(value);
        return value is ushort or short or int or sbyte or long or byte or uint or ulong;
    }

    /// <summary>
    /// Starts shutdown once and hands every caller the same task. Under _recoverySync it flags
    /// disposal, copies the live runners, completes recovery readiness when recovery never started,
    /// and starts the waiting task; cancelling recovery and the runners happens after the lock is
    /// released.
    /// </summary>
    private Task BeginShutdown()
    {
        BatchRunner[] runners;
        Task shutdown;
        lock (_recoverySync)
        {
            if (_shutdownTask is not null)
            {
                return _shutdownTask;
            }

            Volatile.Write(ref _disposeRequested, 1);
            runners = _runtimes.Values.ToArray();
            if (_recoveryStarted == 0)
            {
                _recoveryReady.TrySetResult();
            }

            _shutdownTask = shutdown = Task.Run(WaitForBackgroundTasksAsync);
        }

        // Cancel runs registered callbacks synchronously; their failures arrive as an
        // AggregateException and are recorded instead of thrown, so runner cancellation still
        // proceeds.
        try
        {
            _recoveryCancellation.Cancel();
        }
        catch (AggregateException exception)
        {
            lock (_recoverySync)
            {
                _recoveryFailures.AddRange(exception.Flatten().InnerExceptions);
            }
        }

        // Each runner is cancelled separately and its failure recorded, so one failing runner does
        // not stop the rest; the returned task is the waiter started above.
        foreach (var runner in runners)
        {
            try
            {
                CancelRunner(runner);
            }
            catch (Exception exception)
            {
                lock (_recoverySync)
                {
                    AddFailure(_recoveryFailures, exception);
                }
            }
        }

        return shutdown;
    }

    /// <summary>
    /// Awaits a task and records its failure instead of throwing. task.Exception is preferred
    /// because it holds every inner exception; a cancelled task has none, so the caught
    /// OperationCanceledException is recorded instead.
    /// </summary>
    private static async Task ObserveTaskAsync(Task task, List<Exception> failures)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            AddFailure(failures, task.Exception ?? exception);
        }
    }

    private sealed partial class BatchRunner : IDisposable
    {
        /// <summary>
        /// Awaits WakeSignal for at most the timeout; any result of the wait is discarded, so a
        /// caller cannot tell a signal from a timeout.
        /// </summary>
        public async Task WaitForWakeAsync(TimeSpan timeout)
        {
            await WakeSignal.WaitAsync(timeout).ConfigureAwait(false);
        }
    }
}
