/*
 * Runs batches of walk-forwards as stored, recoverable jobs. A batch from StartBatch or
 * StartFromOptimizationAsync is created under the mutation scope, saved, registered in _runtimes
 * and handed to a runner loop. Under the runner's Gate that loop polls running items, starts
 * queued ones up to MaxActiveParentJobs and saves status, then launches the walk-forwards outside
 * the gate. A finished batch is retired from _runtimes and read from disk afterwards.
 * RecoverBatches resumes unfinished stored batches, and every mutation waits for it. Shutdown
 * awaits tracked background tasks, then disposes the runners.
 */
using System.Globalization;
using System.Text;
using App.Conversion;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Services;

// WalkForwardBatchService's batch start
// (plain and from stored optimizations), the runner loop that starts each item as a walk-forward
// through the walk-forward service and polls it, recovery of unfinished batches at construction,
// the stored status and catalogue, and shutdown.
public sealed partial class WalkForwardBatchService
{
    /// <summary>
    /// At most this many catalog snapshots are kept; EvictOldestSnapshots frees room before one is
    /// added.
    /// </summary>
    private const int MaximumRetainedSnapshots = 32;
    /// <summary>
    /// Serialises batch creation. Only EnterBatchMutationScope takes it, and its MutationScope
    /// releases it.
    /// </summary>
    private readonly object _mutationSync = new();

    static WalkForwardBatchService()
    {
        // A summary is written only for a terminal batch, whose items have all finished.
        SummaryItemStatuses = new HashSet<string>(TerminalBatchStatuses, StringComparer.Ordinal);
        // The indented options are the ones LoadStatus reads stored status files with.
        JsonOptions = WelvoroJsonOptions.Create(writeIndented: true);
        CompactJsonOptions = WelvoroJsonOptions.Create(writeIndented: false);
    }

    /// <summary>Stores a new batch of walk-forwards and starts its runner.</summary>
    public WalkForwardBatchStartResponse StartBatch(WalkForwardBatchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null or empty item list, or any null item or item request, rejects the whole batch
        // before anything is stored.
        if (request.Items is not { Count: > 0 } || request.Items.Any(static item => item?.Request is null))
        {
            throw new ArgumentException("A walk-forward batch needs at least one item with a request.", nameof(request));
        }

        // Unset means 1, so items run one at a time; 0 or less throws.
        var maxActive = request.MaxActiveParentJobs ?? 1;
        if (maxActive <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request), Resources.ProviderCatalog.MaxActiveParentJobsOutOfRange());
        }

        // Unset means one attempt per item, and each item gets this value as its
        // AuthorizedAttempts.
        var maxAttempts = request.MaxAttempts ?? 1;
        if (maxAttempts <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request), Resources.ProviderCatalog.MaxAttemptsOutOfRange());
        }

        return CreateBatch(request.BatchName, maxActive, maxAttempts, request.Items.Select(static item => item.Request).ToList());
    }

    /// <summary>
    /// Builds one walk-forward for each source from the newest completed stored optimization of
    /// its symbol on its data feed: the best parameters, merged with the run's fixed ones, become
    /// ranges searched on every in-sample window.
    /// </summary>
    public async Task<WalkForwardBatchStartResponse> StartFromOptimizationAsync(
        WalkForwardBatchFromOptimizationRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateOptimizationBackedRequest(request);
        // Without an optimization store the request fails before any source is looked at.
        var serializer = _optimizationSerializer
            ?? throw new InvalidOperationException("No optimization store is available to build the batch from.");
        // Keeps only completed runs, newest first by completion time, or by start time when none
        // was recorded. The list is read once and searched for each source.
        var saved = serializer.GetSavedOptimizations(new HashSet<string>(StringComparer.Ordinal))
            .Where(static entry => entry.Status == OptimizationJobStatus.Completed)
            .OrderByDescending(static entry => entry.CompletedAt ?? entry.StartedAt)
            .ToList();
        var requests = new List<WalkForwardRequest>();
        foreach (var source in request.Sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            OptimizationResultResponse? run = null;
            // Candidates are loaded one at a time in that order. The first one used must have best
            // parameters, at least MinimumCompletedBacktests completed backtests, and a first
            // instrument on the source's platform, compared without case. So the newest qualifying
            // run wins.
            foreach (var entry in saved.Where(entry => string.Equals(entry.Symbol, source.Symbol, StringComparison.OrdinalIgnoreCase)))
            {
                var candidate = await serializer.LoadOptimizationRunSummaryAsync(entry.Id).ConfigureAwait(false);
                if (candidate?.BestParameters is not null
                    && candidate.CompletedBacktests >= request.MinimumCompletedBacktests
                    && string.Equals(candidate.Request.Instruments.FirstOrDefault()?.DataFeedId, source.Platform, StringComparison.OrdinalIgnoreCase))
                {
                    run = candidate;
                    break;
                }
            }

            // One source without a qualifying run fails the whole request, and no batch is created
            // for the other sources.
            if (run is null)
            {
                throw new InvalidOperationException(
                    "No completed optimization of " + source.Symbol + " on " + source.Platform + " with at least "
                    + request.MinimumCompletedBacktests + " completed backtests was found.");
            }

            // The best parameters, together with the run's fixed parameters, are split by
            // BuildParameterRanges into searched ranges sized by RangeWidthPct and values kept
            // fixed.
            var (ranges, fixedParameters) = BuildParameterRanges(
                ToObjectDictionary(run.BestParameters!, run.Request.FixedParameters),
                request.RangeWidthPct);
            // Data, instruments, accounts, dates and drawdown limits are copied from the stored
            // optimization's request; only the search and window settings come from this request.
            var optimization = run.Request;
            // A step size makes the walk-forward rolling, and no step size makes it anchored.
            // Unset windows and in-sample ratio default to 5 and 0.7.
            requests.Add(new WalkForwardRequest
            {
                Algorithm = optimization.Algorithm,
                Folder = optimization.Folder,
                Instruments = optimization.Instruments,
                PrimaryInstrumentId = optimization.PrimaryInstrumentId,
                ExecutionAccounts = optimization.ExecutionAccounts ?? new(),
                MarginSchedules = optimization.MarginSchedules ?? new(),
                PortfolioReportingCurrency = optimization.PortfolioReportingCurrency,
                FillStyleDefaults = optimization.FillStyleDefaults,
                CurrencyConversionRoutes = optimization.CurrencyConversionRoutes ?? new(),
                StartDate = optimization.StartDate,
                EndDate = optimization.EndDate,
                WarmupDays = optimization.WarmupDays,
                MaxDrawdownStopPct = optimization.MaxDrawdownStopPct,
                MaxDrawdownFromStartPct = optimization.MaxDrawdownFromStartPct,
                Parameters = ranges,
                FixedParameters = fixedParameters,
                TargetMetric = request.TargetMetric,
                OptimizationStrategy = request.OptimizationStrategy,
                GeneticConfig = new GeneticAlgorithmConfig
                {
                    PopulationSize = request.PopulationSize,
                    MaxGenerations = request.Generations,
                },
                Mode = request.StepSizeDays is null ? WalkForwardMode.Anchored : WalkForwardMode.Rolling,
                NumberOfWindows = request.NumberOfWindows ?? 5,
                InSampleRatio = request.InSampleRatio ?? 0.7,
                WindowSizeDays = request.WindowSizeDays,
                StepSizeDays = request.StepSizeDays,
                PurgeGapDays = request.PurgeGapDays,
            });
        }

        return CreateBatch(request.BatchName, request.MaxActiveParentJobs, request.MaxAttempts, requests);
    }

    /// <summary>The batch's state: the live runner's, else the stored one; null when no batch has the id.</summary>
    public WalkForwardBatchStatusResponse? GetStatus(string batchId)
    {
        // A live batch is read under its Gate, so the status comes from one consistent state. A
        // retired or unknown batch is read from disk, which gives null when its folder or status
        // file is absent.
        if (_runtimes.TryGetValue(batchId, out var runner))
        {
            lock (runner.Gate)
            {
                return BuildStatus(runner);
            }
        }

        return LoadStatus(batchId);
    }

    /// <summary>
    /// Blocks the caller until BeginShutdown finishes.
    /// </summary>
    public void Dispose() => BeginShutdown().GetAwaiter().GetResult();

    public ValueTask DisposeAsync() => new(BeginShutdown());

    private WalkForwardBatchStartResponse CreateBatch(
        string? batchName,
        int maxActiveParentJobs,
        int maxAttempts,
        IReadOnlyList<WalkForwardRequest> requests)
    {
        // The scope waits for recovery, holds the mutation lock until the block ends, and throws
        // ObjectDisposedException once disposal was requested.
        using (EnterBatchMutationScope())
        {
            // The id is wfb- followed by the 32 hex digits of a new GUID.
            var batchId = "wfb-" + Guid.NewGuid().ToString("N");
            var runner = new BatchRunner(batchId, batchName, DateTime.UtcNow, maxActiveParentJobs, maxAttempts);
            for (var index = 0; index < requests.Count; index++)
            {
                // Item ids count from 1 with at least three digits: item-001, item-002, and past
                // 999 they grow to item-1000.
                runner.Items.Add(new BatchItem
                {
                    ItemId = "item-" + (index + 1).ToString("D3", CultureInfo.InvariantCulture),
                    Request = requests[index],
                    Algorithm = requests[index].Algorithm,
                    Status = Resources.ProviderCatalog.StatusQueued(),
                    AuthorizedAttempts = maxAttempts,
                });
            }

            runner.Status = Resources.ProviderCatalog.StatusQueued();
            // Revision starts at 0. This first bump makes it 1, which ValidateStatus requires of a
            // stored status.
            runner.BumpRevision();
            // Saved before it is registered and started, so the batch is on disk before its runner
            // touches it.
            PersistRunner(runner);
            _runtimes[batchId] = runner;
            StartRunner(runner);
            return new WalkForwardBatchStartResponse
            {
                BatchId = batchId,
                Status = runner.Status,
                TotalItems = runner.Items.Count,
            };
        }
    }

    private async Task RunBatchAsync(BatchRunner runner, long generation)
    {
        try
        {
            // The loop ends on shutdown, on a generation mismatch or retirement, or once the batch
            // is terminal.
            while (!_recoveryCancellation.IsCancellationRequested)
            {
                var toStart = new List<BatchItem>();
                lock (runner.Gate)
                {
                    // A loop started for an older generation, or for a retired runner, returns at
                    // once. It then leaves RunnerActive to the current generation.
                    if (runner.RunnerGeneration != generation || runner.Retired)
                    {
                        return;
                    }

                    // Running items are copied to a list first, because PollItem can change their
                    // status while the loop goes on.
                    foreach (var item in runner.Items.Where(static item => item.Status == Resources.ProviderCatalog.StatusRunning()).ToList())
                    {
                        // The revision moves only when status, progress or window actually
                        // changed, so an idle poll is not counted as a change.
                        var before = (item.Status, item.ProgressPercent, item.CurrentWindow);
                        PollItem(runner, item);
                        if (before != (item.Status, item.ProgressPercent, item.CurrentWindow))
                        {
                            runner.BumpRevision();
                        }
                    }

                    // A cancelling batch starts nothing new, while its running items are still
                    // polled above.
                    if (runner.Status != Resources.ProviderCatalog.BatchStatusCancelling())
                    {
                        // Queued items start in list order until the active count reaches the
                        // limit. With a limit of 2, one item running and three queued, only the
                        // first queued item starts.
                        var active = runner.Items.Count(static item => item.Status == Resources.ProviderCatalog.StatusRunning());
                        foreach (var item in runner.Items.Where(static item => item.Status == Resources.ProviderCatalog.StatusQueued()))
                        {
                            if (active >= runner.MaxActiveParentJobs)
                            {
                                break;
                            }

                            // StartItem runs under the gate, and the launch below reads the
                            // WalkForwardId the item carries afterwards.
                            StartItem(runner, item);
                            toStart.Add(item);
                            active++;
                        }

                        // The batch leaves Queued for Running the first time any item starts.
                        if (toStart.Count > 0 && runner.Status == Resources.ProviderCatalog.StatusQueued())
                        {
                            runner.Status = Resources.ProviderCatalog.StatusRunning();
                        }
                    }

                    RefreshBatchStatus(runner);
                    // Status is refreshed and saved on every pass, while the gate is held.
                    PersistWithRetries(runner);
                    // A terminal status ends the loop from inside the gate; the finally block then
                    // clears RunnerActive.
                    if (runner.IsTerminal())
                    {
                        break;
                    }
                }

                // The walk-forwards start outside the gate, after their running state is stored.
                foreach (var item in toStart)
                {
                    try
                    {
                        // A failed launch marks only that item failed, with the exception message,
                        // and saves; the other items still launch.
                        _walkForwardService.StartWalkForward(item.Request, item.WalkForwardId!, runner.BatchId, runner.BatchName);
                    }
                    catch (Exception exception)
                    {
                        lock (runner.Gate)
                        {
                            CompleteItem(runner, item, Resources.ProviderCatalog.StatusFailed(), exception.Message, DateTime.UtcNow);
                            PersistWithRetries(runner);
                        }
                    }
                }

                // The loop waits for the poll interval only when nothing was started; after a
                // launch it polls again at once.
                if (toStart.Count == 0)
                {
                    await runner.WaitForWakeAsync(_pollInterval).ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception)
        {
            // Any other error ends this runner after logging and is not rethrown.
            _logger.LogError(exception, "Walk-forward batch {BatchId} stopped", runner.BatchId);
        }
        finally
        {
            lock (runner.Gate)
            {
                // Only the current generation clears RunnerActive, so an old loop ending late
                // cannot mark a newer one inactive.
                if (runner.RunnerGeneration == generation)
                {
                    runner.RunnerActive = false;
                }
            }
        }

        // Runs after RunnerActive is cleared, which retirement requires.
        await RetireIfTerminalAsync(runner).ConfigureAwait(false);
    }

    private async Task RetireIfTerminalAsync(BatchRunner runner)
    {
        lock (runner.Gate)
        {
            // Only a terminal, idle batch that is not yet retired goes on to retire.
            if (!runner.IsTerminal() || runner.RunnerActive || runner.Retired)
            {
                return;
            }
        }

        // The hook runs outside the gate, so the state is checked again afterwards. A batch that
        // became active or non-terminal meanwhile is kept.
        if (_beforeRunnerRetirementAsync is not null)
        {
            await _beforeRunnerRetirementAsync(runner.BatchId).ConfigureAwait(false);
        }

        lock (runner.Gate)
        {
            if (runner.RunnerActive || !runner.IsTerminal())
            {
                return;
            }

            runner.Retired = true;
        }

        // A retired batch is read back from its stored status.
        _runtimes.TryRemove(new KeyValuePair<string, BatchRunner>(runner.BatchId, runner));
    }

    private MutationScope EnterBatchMutationScope()
    {
        // Every mutation waits for recovery, so a recovered batch is never started twice.
        _recoveryReady.Task.GetAwaiter().GetResult();
        Monitor.Enter(_mutationSync);
        // Disposal is checked after taking the lock, and the lock is released before throwing so
        // no caller is left holding it.
        if (Volatile.Read(ref _disposeRequested) != 0)
        {
            Monitor.Exit(_mutationSync);
            throw new ObjectDisposedException(nameof(WalkForwardBatchService));
        }

        return new MutationScope(_mutationSync);
    }

    private void StartRecoveryNoThrow()
    {
        lock (_recoverySync)
        {
            // Recovery is marked started before its task runs. The task is tracked under the same
            // lock that TrackBackgroundTask's removal takes.
            _recoveryStarted = 1;
            TrackBackgroundTask(Task.Run(RecoverBatches));
        }
    }

    private void RecoverBatches()
    {
        try
        {
            // Each folder name is taken as a batch id. A name that fails validation, or a status
            // that fails ValidateStatus, throws and is recorded as a recovery failure, and the
            // next folder is tried.
            foreach (var batchDirectory in Directory.EnumerateDirectories(_rootPath))
            {
                if (_recoveryCancellation.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    var status = LoadStatus(Path.GetFileName(batchDirectory));
                    // Folders without a status file and finished batches are not resumed;
                    // GetStatus reads them from disk.
                    if (status is null || IsTerminalStatus(status.Status))
                    {
                        continue;
                    }

                    // An unfinished batch resumes: its running items are polled again, and a
                    // job that neither runs nor was stored counts as lost and is retried.
                    var runner = new BatchRunner(status.BatchId, status.BatchName, status.StartedAt, status.MaxActiveParentJobs, status.MaxAttempts);
                    // Items start with only their fixed fields. ApplySnapshot then applies the
                    // stored status, and the stored revision becomes the persisted one.
                    runner.Items.AddRange(status.Items.Select(static item => new BatchItem
                    {
                        ItemId = item.ItemId,
                        Request = item.Request,
                        Algorithm = item.Algorithm,
                    }));
                    ApplySnapshot(runner, status, status.Revision);
                    _runtimes[runner.BatchId] = runner;
                    StartRunner(runner);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Walk-forward batch folder {BatchDirectory} could not be recovered", batchDirectory);
                    lock (_recoverySync)
                    {
                        AddFailure(_recoveryFailures, exception);
                    }
                }
            }
        }
        finally
        {
            // Set in finally, so mutations waiting in EnterBatchMutationScope are released even
            // when recovery fails or is cancelled.
            _recoveryReady.TrySetResult();
        }
    }

    private void TrackBackgroundTask(Task task)
    {
        // The continuation removes the task under _recoverySync when it finishes. A task that has
        // already finished still has its continuation run.
        _recoveryTasks.Add(task);
        task.ContinueWith(
            completed =>
            {
                lock (_recoverySync)
                {
                    _recoveryTasks.Remove(completed);
                }
            },
            TaskScheduler.Default);
    }

    private async Task WaitForBackgroundTasksAsync()
    {
        var failures = new List<Exception>();
        // Repeats until no tracked task is left, because tasks can be added while others are being
        // awaited. Each round works on a copy taken under the lock.
        while (true)
        {
            Task[] tasks;
            lock (_recoverySync)
            {
                tasks = _recoveryTasks.ToArray();
            }

            if (tasks.Length == 0)
            {
                break;
            }

            // Each task is awaited through ObserveTaskAsync with the shared failure list, and the
            // finished ones are then dropped from the tracked set.
            await Task.WhenAll(tasks.Select(task => ObserveTaskAsync(task, failures))).ConfigureAwait(false);
            lock (_recoverySync)
            {
                _recoveryTasks.ExceptWith(tasks);
            }
        }

        // Runners are disposed only after every background task has ended.
        foreach (var runner in _runtimes.Values)
        {
            runner.Dispose();
        }

        _recoveryCancellation.Dispose();
        lock (_recoverySync)
        {
            failures.AddRange(_recoveryFailures);
        }

        // Cancellations are not reported. Any other failure, from the tasks or from recovery, is
        // thrown together in one AggregateException.
        failures.RemoveAll(static failure => failure is OperationCanceledException);
        if (failures.Count > 0)
        {
            throw new AggregateException(failures);
        }
    }

    private static void AddFailure(List<Exception> failures, Exception exception)
    {
        // Nested aggregates are flattened, so the final AggregateException lists the inner
        // exceptions directly.
        if (exception is AggregateException aggregate)
        {
            failures.AddRange(aggregate.Flatten().InnerExceptions);
        }
        else
        {
            failures.Add(exception);
        }
    }

    private WalkForwardBatchStatusResponse? LoadStatus(string batchId)
    {
        var batchDirectory = GetBatchDirectory(batchId);
        // A missing folder or status file means no such batch and gives null. A file that
        // deserializes to null or fails ValidateStatus throws InvalidDataException.
        if (!Directory.Exists(batchDirectory))
        {
            return null;
        }

        var statusPath = Path.Combine(batchDirectory, Resources.ProviderCatalog.StatusFileName());
        if (!File.Exists(statusPath))
        {
            return null;
        }

        var status = WelvoroJsonSerializer.Deserialize<WalkForwardBatchStatusResponse>(File.ReadAllText(statusPath), JsonOptions)
            ?? throw new InvalidDataException(
                Resources.ProviderCatalog.BatchMessagePrefix() + batchId + Resources.ProviderCatalog.StatusUnreadableSuffix());
        ValidateStatus(status, batchId, batchDirectory);
        return status;
    }

    private string GetBatchDirectory(string batchId)
    {
        // The id is checked by NameValidation before it becomes part of a path under _rootPath.
        NameValidation.ValidateName(batchId, nameof(batchId));
        return Path.Combine(_rootPath, batchId);
    }

    /// <summary>
    /// Any mismatch, including a different schema version, makes the whole status unreadable rather
    /// than partly loaded.
    /// </summary>
    private static void ValidateStatus(WalkForwardBatchStatusResponse status, string batchId, string batchDirectory)
    {
        // The stored batch must be the one its folder names, with a revision and unique items.
        if (status.SchemaVersion != CurrentSchemaVersion
            || !string.Equals(status.BatchId, batchId, StringComparison.Ordinal)
            || !string.Equals(Path.GetFileName(batchDirectory), batchId, StringComparison.Ordinal)
            || status.Revision <= 0
            || status.Items.Count == 0
            || status.Items.Select(static item => item.ItemId).Distinct(StringComparer.Ordinal).Count() != status.Items.Count
            || status.Items.Any(static item => item.Request is null))
        {
            throw new InvalidDataException(
                Resources.ProviderCatalog.BatchMessagePrefix() + batchId + Resources.ProviderCatalog.StatusUnreadableSuffix());
        }
    }

    /// <summary>
    /// Besides TerminalBatchStatuses, a batch completed with failures also counts as finished.
    /// </summary>
    private static bool IsTerminalStatus(string status) =>
        TerminalBatchStatuses.Contains(status)
        || status == Resources.ProviderCatalog.BatchStatusCompletedWithFailures();

    private static void WriteAtomically(string path, string contents)
    {
        // The content goes to a .tmp file beside the target, which is then moved over it. The
        // target is only ever replaced by a completely written file, and the move overwrites any
        // older one.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, contents, Encoding.UTF8);
        File.Move(temporaryPath, path, overwrite: true);
    }

    private void InvalidateSummary(string batchId)
    {
        var batchDirectory = GetBatchDirectory(batchId);
        // Both summary files are deleted under _summarySync, and deleting a file that does not
        // exist is no error.
        lock (_summarySync)
        {
            File.Delete(Path.Combine(batchDirectory, Resources.ProviderCatalog.SummaryJsonFileName()));
            File.Delete(Path.Combine(batchDirectory, Resources.ProviderCatalog.SummaryMarkdownFileName()));
        }
    }

    private static void AddEvent(BatchRunner runner, string level, string code, string message, string? itemId)
    {
        runner.Events.Add(new WalkForwardBatchEvent
        {
            Timestamp = DateTime.UtcNow,
            Level = level,
            Code = code,
            Message = message,
            ItemId = itemId,
        });
        // Each event bumps the revision, so it counts as a change to save.
        runner.BumpRevision();
    }

    private static void ApplyWarnings(BatchRunner runner, BatchItem item, IReadOnlyCollection<string> warnings)
    {
        // Blank warnings are skipped, and every other warning becomes its own warning event for
        // the item.
        foreach (var warning in warnings.Where(static warning => !string.IsNullOrWhiteSpace(warning)))
        {
            AddEvent(runner, Resources.ProviderCatalog.EventLevelWarning(), "walk_forward_warning", warning, item.ItemId);
        }
    }

    private static void ArchiveAttempt(BatchItem item)
    {
        // The attempt's walk-forward id is kept before a retry clears it; an item that never got
        // an id adds nothing.
        if (!string.IsNullOrWhiteSpace(item.WalkForwardId))
        {
            item.PreviousWalkForwardIds.Add(item.WalkForwardId);
        }
    }

    private static void ResetForRetry(BatchItem item, string? error)
    {
        // Attempt and PreviousWalkForwardIds are kept, so the attempt count survives the reset,
        // and the error becomes the given one.
        item.Status = Resources.ProviderCatalog.StatusQueued();
        item.WalkForwardId = null;
        item.StartedAt = null;
        item.CompletedAt = null;
        item.ProgressPercent = 0d;
        item.CurrentWindow = 0;
        item.TotalWindows = 0;
        item.Error = error;
    }

    /// <summary>
    /// The with expression copies the record shallowly, so the id list is copied to keep the clone
    /// from sharing it with the original.
    /// </summary>
    private static WalkForwardBatchItemStatus CloneItemStatus(WalkForwardBatchItemStatus item) =>
        item with { PreviousWalkForwardIds = [.. item.PreviousWalkForwardIds] };

    // The snapshot keeps every event, not only the newest a status shows.
    private (WalkForwardBatchStatusResponse Status, long PersistedRevision) CaptureRunnerState(BatchRunner runner) =>
        (BuildStatus(runner) with { Events = runner.Events.ToList() }, runner.PersistedRevision);

    /// <summary>
    /// Puts a state taken by CaptureRunnerState back into the runner, together with its persisted
    /// revision.
    /// </summary>
    private static void RestoreRunnerState(BatchRunner runner, (WalkForwardBatchStatusResponse Status, long PersistedRevision) state) =>
        ApplySnapshot(runner, state.Status, state.PersistedRevision);

    private static bool ValueEquals(object left, object right)
    {
        // Two numbers compare by value, so 5 and 5.0 are equal. Otherwise the normalized values
        // compare as invariant-culture text, case-sensitively.
        if (TryGetDecimal(left, out var leftNumber) && TryGetDecimal(right, out var rightNumber))
        {
            return leftNumber == rightNumber;
        }

        return string.Equals(
            Convert.ToString(NormalizeValue(left), CultureInfo.InvariantCulture),
            Convert.ToString(NormalizeValue(right), CultureInfo.InvariantCulture),
            StringComparison.Ordinal);
    }

    private static void ValidateDefinedEnum<TEnum>(TEnum value, string name)
        where TEnum : struct, Enum
    {
        // Enum.IsDefined rejects values outside the declared members, including combined flag
        // values that have no member of their own.
        if (!Enum.IsDefined(value))
        {
            throw new ArgumentOutOfRangeException(name, value, null);
        }
    }

    /// <summary>
    /// Pipes are escaped and each line-break character becomes a space, so the text stays in one
    /// table cell: "a|b\nc" becomes "a\|b c".
    /// </summary>
    private static string EscapeMarkdownCell(string? text) =>
        (text ?? string.Empty).Replace("|", "\\|", StringComparison.Ordinal).Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);

    private void IndexCatalogEntry(WalkForwardBatchStatusResponse status, string statusPath)
    {
        // The stamp is the status file's length and last write time, read when the entry is
        // indexed. The entry replaces any earlier one for the same batch.
        var entry = new CatalogEntry(
            new WalkForwardBatchCatalogEntry
            {
                BatchId = status.BatchId,
                BatchName = status.BatchName,
                Status = status.Status,
                StartedAt = status.StartedAt,
                CompletedAt = status.CompletedAt,
                TotalItems = status.TotalItems,
                CompletedItems = status.CompletedItems,
                FailedItems = status.FailedItems,
            },
            ReadBatchRecord(statusPath));
        lock (_catalogSync)
        {
            _archiveIndex[status.BatchId] = entry;
        }
    }

    private static BatchRecordStamp ReadBatchRecord(string statusPath)
    {
        var file = new FileInfo(statusPath);
        return new BatchRecordStamp(file.Length, file.LastWriteTimeUtc);
    }

    private void PruneExpiredSnapshots(DateTimeOffset now)
    {
        // A snapshot has expired when its ExpiresAt is at or before now. The list is copied first
        // because entries are removed while iterating.
        foreach (var expired in _snapshots.Values.Where(snapshot => snapshot.ExpiresAt <= now).ToList())
        {
            _snapshots.Remove(expired.Id);
        }
    }

    /// <summary>
    /// Removes the earliest-expiring snapshots until one more fits under the cap. With 32 stored
    /// one is removed; with 10, Max(0, 10 - 32 + 1) is 0 and all stay.
    /// </summary>
    private void EvictOldestSnapshots()
    {
        // Room is made for the snapshot about to be added.
        foreach (var oldest in _snapshots.Values
            .OrderBy(static snapshot => snapshot.ExpiresAt)
            .Take(Math.Max(0, _snapshots.Count - MaximumRetainedSnapshots + 1))
            .ToList())
        {
            _snapshots.Remove(oldest.Id);
        }
    }

    private static string EncodeCursor(string snapshotId, WalkForwardBatchCatalogEntry boundary)
    {
        // The cursor text joins the version, the snapshot id, the boundary's UTC start ticks and
        // the batch id with '|'.
        var text = string.Join(
            '|',
            Resources.ProviderCatalog.CursorVersion(),
            snapshotId,
            boundary.StartedAt.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
            boundary.BatchId);
        // The Base64 is made URL-safe: padding is dropped, and '+' and '/' become '-' and '_'.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private readonly record struct BatchRecordStamp(long Length, DateTime LastWriteTimeUtc);

    private sealed record CatalogEntry(WalkForwardBatchCatalogEntry Entry, BatchRecordStamp Stamp);

    /// <summary>
    /// The parts a cursor carries, in the order EncodeCursor joins them after its version.
    /// </summary>
    private readonly record struct CursorToken(string SnapshotId, long StartedAtUtcTicks, string BatchId);

    private sealed class CatalogSnapshot
    {
        public required string Id { get; init; }
        public required DateTimeOffset ExpiresAt { get; init; }
        public required List<WalkForwardBatchCatalogEntry> Items { get; init; }
        public required Dictionary<string, int> IndexByBatchId { get; init; }

        /// <summary>
        /// IndexByBatchId maps each batch id to its position in Items; two entries with the same id
        /// make ToDictionary throw.
        /// </summary>
        public static CatalogSnapshot Create(string id, DateTimeOffset expiresAt, List<WalkForwardBatchCatalogEntry> items) => new()
        {
            Id = id,
            ExpiresAt = expiresAt,
            Items = items,
            IndexByBatchId = items
                .Select(static (entry, index) => (entry.BatchId, index))
                .ToDictionary(static pair => pair.BatchId, static pair => pair.index, StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Exits the monitor that EnterBatchMutationScope entered. It must be disposed exactly once, on
    /// the thread that entered it.
    /// </summary>
    private readonly struct MutationScope(object sync) : IDisposable
    {
        public void Dispose() => Monitor.Exit(sync);
    }

    private sealed class BatchItem
    {
        public required string ItemId { get; init; }
        public required WalkForwardRequest Request { get; init; }
        public required string Algorithm { get; init; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Set while an attempt exists and cleared by ResetForRetry; ArchiveAttempt moves earlier
        /// ids to PreviousWalkForwardIds.
        /// </summary>
        public string? WalkForwardId { get; set; }
        public int Attempt { get; set; }
        public int AuthorizedAttempts { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public double ProgressPercent { get; set; }
        public int CurrentWindow { get; set; }
        public int TotalWindows { get; set; }
        public string? Error { get; set; }
        public List<string> PreviousWalkForwardIds { get; } = new();

        /// <summary>
        /// The id list is copied, so a status does not change when the item later does.
        /// </summary>
        public WalkForwardBatchItemStatus ToStatus() => new()
        {
            ItemId = ItemId,
            Request = Request,
            Algorithm = Algorithm,
            Status = Status,
            WalkForwardId = WalkForwardId,
            Attempt = Attempt,
            AuthorizedAttempts = AuthorizedAttempts,
            StartedAt = StartedAt,
            CompletedAt = CompletedAt,
            ProgressPercent = ProgressPercent,
            CurrentWindow = CurrentWindow,
            TotalWindows = TotalWindows,
            Error = Error,
            PreviousWalkForwardIds = [.. PreviousWalkForwardIds],
        };
    }

    private sealed partial class BatchRunner(
        string batchId,
        string? batchName,
        DateTime startedAt,
        int maxActiveParentJobs,
        int maxAttempts)
    {
        /// <summary>
        /// Guards every item, status and revision change of this batch; polling, starting, saving
        /// and retiring all take it.
        /// </summary>
        public object Gate { get; } = new();
        public string BatchId { get; } = batchId;
        public string? BatchName { get; } = batchName;
        public DateTime StartedAt { get; } = startedAt;
        public int MaxActiveParentJobs { get; set; } = maxActiveParentJobs;
        public int MaxAttempts { get; } = maxAttempts;
        public List<BatchItem> Items { get; } = new();
        public List<WalkForwardBatchEvent> Events { get; } = new();
        public string Status { get; set; } = string.Empty;
        public string? Error { get; set; }
        public DateTime? CompletedAt { get; set; }
        public long Revision { get; set; }
        public long PersistedRevision { get; set; }
        public bool Retired { get; set; }
        public bool RunnerActive { get; set; }
        /// <summary>
        /// RunBatchAsync compares this with the generation it was started with and stops on a
        /// mismatch.
        /// </summary>
        public long RunnerGeneration { get; set; }
        /// <summary>
        /// Holds at most one pending wake, so many changes before the runner next waits wake it
        /// only once.
        /// </summary>
        private SemaphoreSlim WakeSignal { get; } = new(0, 1);

        public bool IsTerminal() => IsTerminalStatus(Status);

        public bool IsActive() => !IsTerminal();

        public void BumpRevision() => Revision++;

        public void SignalChange()
        {
            try
            {
                // The count check and the release are not atomic. If another thread releases
                // first, the SemaphoreFullException is caught and the single pending wake stands.
                if (WakeSignal.CurrentCount == 0)
                {
                    WakeSignal.Release();
                }
            }
            catch (SemaphoreFullException)
            {
                // A wake is already pending.
            }
        }

        /// <summary>
        /// Called from WaitForBackgroundTasksAsync once every background task has ended.
        /// </summary>
        public void Dispose() => WakeSignal.Dispose();
    }
}
