/*
 * Runs walk-forward analyses as background jobs and reports on them. StartWalkForward normalizes
 * and validates a request, builds its window schedule with AcquireLease, then registers the job.
 * Registration runs under one lock and takes a cross-process lease file, checks persisted storage
 * and saves the job. Only after that is ExecuteJobAsync queued on the thread pool. Progress,
 * per-window and completion notices go out through the WebSocket handler, and their failures are
 * logged, never thrown. Shutdown goes BeginShutdown then DrainAsync: every job is cancelled,
 * pending terminal broadcasts and tracked tasks are awaited, then all jobs are disposed and any
 * collected failures are rethrown together.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Channels;
using WELVORO.Api.Models;
using WELVORO.Core.Concurrency;
using Analytics.Series;
using App.Conversion;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// Owns walk-forward background jobs so HTTP handlers never run inner
/// optimizations on the Kestrel request pipeline.
/// </summary>
public sealed partial class WalkForwardService : IDisposable, IAsyncDisposable, IWalkForwardBatchEngine
{
    private const int WalkForwardStatusBroadcastCoalesceMilliseconds = 256;
    private const int MaxBackgroundWalkForwardJobs = 128;
    /// <summary>
    /// PrepareDataAsync compares CurrentPhase with this value and moves a job still in it on to
    /// "PreparingWindow" once data preparation has been checked.
    /// </summary>
    internal const string PreparingDataPhase = "PreparingData";
    /// <summary>
    /// ValidateStartRequest reports this when MinimumInSampleTrades is present but below 1; an
    /// absent value is not checked.
    /// </summary>
    internal const string MinimumTradesRangeMessage = "MinimumInSampleTrades must be at least 1 when provided; leave it out to turn the rule off.";
    internal const string MinimumTradesStorageMessage =
        "MinimumInSampleTrades requires durable optimization result storage.";
    /// <summary>
    /// Snapshots are keyed by ordinal, case-sensitive string comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<int, WindowResultSet>> _candidateSnapshots = new(StringComparer.Ordinal);
    private readonly OptimizationService _optimizationService;
    /// <summary>
    /// The dictionary is concurrent, but a new id is only checked and added while _jobsGate is
    /// held. That makes the check, the lease, the storage lookup and the insert happen as one step.
    /// </summary>
    private readonly ConcurrentDictionary<string, WalkForwardJob> _jobs = new();
    private readonly object _jobsGate = new();
    /// <summary>
    /// Guards _backgroundTasks, _backgroundStartupFailures and _drainStarted, and orders
    /// BeginShutdown's read of _pendingTerminalBroadcasts.
    /// </summary>
    private readonly object _backgroundTasksGate = new();
    private readonly HashSet<Task> _backgroundTasks = new();
    private readonly List<Exception> _backgroundStartupFailures = new();
    /// <summary>
    /// Linked into every job at start, cancelled by BeginShutdown and disposed at the end of
    /// DrainAsync.
    /// </summary>
    private readonly CancellationTokenSource _backgroundCancellation = new();
    /// <summary>
    /// Completed once shutdown is requested and no terminal broadcast is pending. Continuations run
    /// asynchronously so DrainAsync never resumes inline on the thread that calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _terminalBroadcastsDrained =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly BacktestService _backtestService;
    private readonly ILogger<WalkForwardService> _logger;
    private readonly WalkForwardResultSerializer? _serializer;
    private readonly WebSocketHandler? _webSocketHandler;
    private readonly ResultSerializer? _resultSerializer;
    private readonly Func<WalkForwardJob, CancellationToken, Task>? _beforeExecutionAsync;
    /// <summary>
    /// When set, this replaces the built-in WebSocket completion broadcast entirely.
    /// </summary>
    private readonly Func<WalkForwardJob, Task>? _terminalBroadcastAsync;
    private readonly IRunDataPreparation? _dataPreparation;
    private readonly string _ownershipLeaseFolder;
    /// <summary>
    /// Holds the single drain task; BeginShutdown returns it on repeat calls, so shutdown runs
    /// once.
    /// </summary>
    private Task? _drainStarted;
    private int _pendingTerminalBroadcasts;
    /// <summary>
    /// Set to 1 by BeginShutdown with a volatile write so other threads see that shutdown has been
    /// requested.
    /// </summary>
    private int _terminalBroadcastDrainRequested;

    public WalkForwardService(
        OptimizationService optimizationService,
        BacktestService backtestService,
        ILogger<WalkForwardService> logger,
        WalkForwardResultSerializer? serializer = null,
        WebSocketHandler? webSocketHandler = null,
        ResultSerializer? resultSerializer = null,
        Func<WalkForwardJob, CancellationToken, Task>? beforeExecutionAsync = null,
        Func<WalkForwardJob, Task>? terminalBroadcastAsync = null,
        IRunDataPreparation? dataPreparation = null)
    {
        _optimizationService = optimizationService;
        _backtestService = backtestService;
        _logger = logger;
        _serializer = serializer;
        _webSocketHandler = webSocketHandler;
        _resultSerializer = resultSerializer;
        _beforeExecutionAsync = beforeExecutionAsync;
        _terminalBroadcastAsync = terminalBroadcastAsync;
        _dataPreparation = dataPreparation;
        // Interrupted jobs are recovered once, at construction, before any new job can be started
        // through this instance.
        var recovered = _serializer?.RecoverInterruptedJobs() ?? 0;
        if (recovered > 0) _logger.LogWarning("Recovered {Count} interrupted walk-forward job(s)", recovered);
        // Without a serializer, leases fall back to a per-machine folder under the system temp
        // path. Other processes using the same fallback still contend for the same lease files.
        _ownershipLeaseFolder = serializer?.ExecutionLeaseFolder
            ?? Path.Combine(Path.GetTempPath(), "WELVORO", "locks", "walkforward");
        // Creating the folder is a no-op when it already exists; it must exist before
        // CrossProcessFileLock.TryAcquire writes into it.
        Directory.CreateDirectory(_ownershipLeaseFolder);
    }

    public WalkForwardJob StartWalkForward(WalkForwardRequest request, string jobId, string? batchId, string? batchName)
    {
        // Both scopes are disposed when the method returns or throws, including on every
        // validation failure below.
        using var isolation = _optimizationService.EnsureRequestIsolation(null);
        using var admission = EnterBackgroundOperation();
        NameValidation.ValidateName(jobId, nameof(jobId));
        // ValidateStartRequest normalizes its input again; the normalized request is what the job
        // keeps and persists.
        request = NormalizeRequest(request);
        var validationErrors = ValidateStartRequest(request).ToList();
        // All validation messages are joined with newlines into one ArgumentException, so a caller
        // sees every problem at once.
        if (validationErrors.Count > 0) throw new ArgumentException(string.Join(Environment.NewLine, validationErrors), nameof(request));
        var cancellationSource = new CancellationTokenSource();
        // The window schedule is built again from the normalized request; validation already
        // confirmed that it yields exactly NumberOfWindows windows.
        var windows = AcquireLease(request);
        var job = new WalkForwardJob { Id = jobId, Request = request, BatchId = batchId, BatchName = batchName, Status = WalkForwardJobStatus.Pending, StartedAt = DateTime.UtcNow, TotalWindows = windows.Count, CancellationSource = cancellationSource };
        if (!jobId.StartsWith("wf-", StringComparison.Ordinal)) throw new ArgumentException("Walk-forward job id must start with 'wf-'.", nameof(jobId));
        job.Windows.AddRange(windows);
        // Linking means BeginShutdown's single cancel reaches this job even if it is still queued.
        job.LinkCancellation(_backgroundCancellation.Token);
        // Everything from the duplicate check to TryAdd runs under this lock. Without it, two
        // concurrent starts with the same id in this process could both pass the check before
        // either is added.
        lock (_jobsGate)
        {
            if (_jobs.ContainsKey(jobId)) { job.Dispose(); throw new InvalidOperationException("Request id '" + jobId + "' is already in use."); }
            try
            {
                // TryAcquire returns null when another holder already owns the lease file, which
                // is how a second process using the same id is refused.
                var ownershipLeaseFile = CrossProcessFileLock.TryAcquire(_ownershipLeaseFolder, "walkforward-" + jobId)
                    ?? throw new IOException("Request id '" + jobId + "' is already in use.");
                job.AttachOwnershipLease(ownershipLeaseFile);
                // A persisted record with this id counts as in use even when no live job holds it,
                // so an earlier run's results are never overwritten.
                if (_serializer?.LoadAsync(jobId).GetAwaiter().GetResult() is not null)
                {
                    throw new InvalidOperationException("Request id '" + jobId + "' is already in use.");
                }
                // Persisting with rethrow set means a storage failure aborts the start instead of
                // leaving a job that was never saved.
                PersistJobAsync(job, true).GetAwaiter().GetResult();
                if (!_jobs.TryAdd(jobId, job)) throw new InvalidOperationException("Request id '" + jobId + "' is already in use.");
            }
            catch
            {
                // Cancelling before disposing stops anything already linked to the job before its
                // resources, including the attached lease, are released.
                job.CancelExecution();
                job.Dispose();
                throw;
            }
        }
        // The job's WebSocket buffer is set up before the background task is queued.
        _webSocketHandler?.InitializeJobBuffer(jobId);
        // Tracking under the gate keeps the new task consistent with DrainAsync's snapshot of
        // _backgroundTasks.
        lock (_backgroundTasksGate)
        {
            TrackBackgroundTask(Task.Run(() => ExecuteJobAsync(job)));
        }
        _logger.LogInformation("Walk-forward job {JobId} queued with {WindowCount} windows in {Mode} mode", jobId, windows.Count, request.Mode);
        return job;
    }

    public IReadOnlyList<string> ValidateStartRequest(WalkForwardRequest request)
    {
        List<string> errors = [];
        // A request that fails normalization returns just that one error, since the remaining
        // checks need a normalized request.
        try { request = NormalizeRequest(request); } catch (ArgumentException ex) { errors.Add(ex.Message); return errors; }
        if (request.InnerValidation != null && (_serializer is null || _resultSerializer is null || CandidateSerializer is null))
        {
            errors.Add("Inner validation requires durable walk-forward and optimization result storage.");
        }
        // MinimumInSampleTrades is nullable, and a lifted comparison against null is false, so
        // only a supplied value such as 0 or -3 is reported.
        if (request.MinimumInSampleTrades < 1)
        {
            errors.Add(MinimumTradesRangeMessage);
        }
        if (request.MinimumInSampleTrades.HasValue && CandidateSerializer is null)
        {
            errors.Add(MinimumTradesStorageMessage);
        }
        if (request.Parameters is null || request.Parameters.Count == 0) errors.Add("At least one parameter range is required.");
        if (request.NumberOfWindows <= 0) errors.Add("NumberOfWindows must be greater than 0.");
        // Writing the check as !(ratio > 0) also rejects NaN, which would slip past a plain ratio
        // <= 0 test.
        if (!(request.InSampleRatio > 0d) || request.InSampleRatio >= 1d) errors.Add("InSampleRatio must be greater than 0 and less than 1.");
        if (request.WindowSizeDays.HasValue && request.WindowSizeDays.Value <= 1) errors.Add("WindowSizeDays must be greater than 1 when provided.");
        if (request.StepSizeDays.HasValue && request.StepSizeDays.Value <= 0) errors.Add("StepSizeDays must be greater than 0 when provided.");
        if (request.Mode == WalkForwardMode.Anchored && (request.WindowSizeDays.HasValue || request.StepSizeDays.HasValue))
        {
            errors.Add("WindowSizeDays and StepSizeDays apply only to rolling mode.");
        }
        if (request.Mode == WalkForwardMode.Rolling)
        {
            if (!request.WindowSizeDays.HasValue) errors.Add("Rolling mode requires WindowSizeDays.");
            if (!request.StepSizeDays.HasValue) errors.Add("Rolling mode requires StepSizeDays.");
            var inSampleRatio = request.InSampleRatio;
            // The overlap check only runs when every input is usable, so Floor and the checked
            // cast never see invalid values. Example: WindowSizeDays 100 and ratio 0.7 give 70
            // in-sample and 30 out-of-sample days, so StepSizeDays 20 is rejected with "at least
            // 30".
            if (request.WindowSizeDays is > 1 && request.StepSizeDays is > 0 && inSampleRatio > 0d && inSampleRatio < 1d)
            {
                var windowSize = request.WindowSizeDays.Value;
                var inSampleDays = checked((int)Math.Floor(windowSize * inSampleRatio));
                var outOfSampleDays = windowSize - inSampleDays;
                if (request.StepSizeDays.Value < outOfSampleDays)
                {
                    errors.Add($"StepSizeDays must be at least {outOfSampleDays} days" + " so out-of-sample windows do not overlap.");
                }
            }
        }
        if (request.PurgeGapDays < 0) errors.Add("PurgeGapDays cannot be negative.");
        // Each drawdown limit is nullable; the property pattern flags only a supplied value of
        // zero or less.
        if (request.MaxDrawdownStopPct is <= 0m || request.MaxDrawdownFromStartPct is <= 0m)
        {
            errors.Add("MaxDrawdownStopPct and MaxDrawdownFromStartPct must be greater than 0 when provided.");
        }
        if (request.Parameters is not null)
        {
            foreach (var parameter in request.Parameters)
            {
                var error = parameter.Validate();
                if (error is not null) errors.Add(error);
            }
            var disallowed = StrategyOptimizationParameterFilter.FindDisallowedOptimizationParameters(request.Parameters);
            if (disallowed.Count > 0) errors.Add("The following parameters cannot be optimized because they are rejected by strategy validation: " + string.Join(", ", disallowed));
            // Names are matched case-insensitively, so "Period" fixed and "period" optimized count
            // as the same parameter.
            var names = request.Parameters.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase); var overlap = request.FixedParameters.Keys.FirstOrDefault(names.Contains); if (overlap is not null) errors.Add("Parameter '" + overlap + "' cannot be both optimized and fixed.");
        }
        if (errors.Count == 0)
        {
            // Runs only when no error was found yet. Parameter ranges are cloned so the
            // optimization check works on copies rather than the request's own ranges.
            try { OptimizationService.ValidateOptimizationParameters(BuildOptimizationRequest(request, request.StartDate, request.EndDate, request.Parameters.Select(CloneParameterRange).ToList())); } catch (ArgumentException ex) { errors.Add(ex.Message); }
        }
        if (errors.Count == 0)
        {
            // The schedule is built as a dry run, and the request fails unless it yields exactly
            // the requested count; a short date range yields fewer windows.
            var actual = AcquireLease(request).Count;
            if (actual != request.NumberOfWindows) errors.Add(CountMismatchMessage(actual, request.NumberOfWindows));
        }
        return errors;
    }


    internal static WalkForwardWindowPreviewResponse PreviewWindows(WalkForwardRequest request)
    {
        WalkForwardRequestNormalizer.ValidateWindowSettings(request);
        // Comparing against default rejects missing dates; any Kind other than Utc is rejected
        // too.
        if (request.StartDate == default || request.EndDate == default ||
            request.StartDate.Kind != DateTimeKind.Utc || request.EndDate.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Start and end dates must be provided as UTC timestamps.", nameof(request));
        }
        if (request.StartDate >= request.EndDate) throw new ArgumentException("EndDate must be greater than StartDate.", nameof(request));
        var windows = AcquireLease(request);
        // A count mismatch goes into CountMismatchError instead of an exception, so a preview can
        // show the windows that do fit.
        return new() { RequestedWindows = request.NumberOfWindows, WindowCount = windows.Count, CountMismatchError = windows.Count == request.NumberOfWindows ? null : CountMismatchMessage(windows.Count, request.NumberOfWindows), Windows = windows.Select(w => new WalkForwardWindowPreview { WindowNumber = w.WindowNumber, InSampleStart = w.InSampleStart, InSampleEnd = w.InSampleEnd, PurgeGapStart = w.PurgeGapStart, PurgeGapEnd = w.PurgeGapEnd, OutOfSampleStart = w.OutOfSampleStart, OutOfSampleEnd = w.OutOfSampleEnd }).ToList() };
    }

    internal static List<WalkForwardWindow> AcquireLease(WalkForwardRequest request)
    {
        var windows = new List<WalkForwardWindow>();
        // Both bounds are cut to midnight, so every window below starts on a whole day.
        var start = request.StartDate.Date;
        var end = request.EndDate.Date;
        if (request.Mode == WalkForwardMode.Rolling)
        {
            var inSampleRatio = request.InSampleRatio;
            if (!request.WindowSizeDays.HasValue) throw new InvalidDataException("Rolling walk-forward mode requires WindowSizeDays.");
            var windowSize = request.WindowSizeDays.GetValueOrDefault();
            // The in-sample length is floored and must leave both parts at least one day. With
            // windowSize 10 and ratio 0.7 the split is 7 in-sample and 3 out-of-sample days; ratio
            // 0.05 gives 0 in-sample days and throws.
            var inSampleDays = checked((int)Math.Floor(windowSize * inSampleRatio));
            if (inSampleDays < 1 || inSampleDays >= windowSize)
            {
                throw new ArgumentOutOfRangeException(nameof(request), "InSampleRatio and WindowSizeDays must leave at least one in-sample and one out-of-sample day.");
            }
            var outOfSampleDays = windowSize - inSampleDays;
            if (!request.StepSizeDays.HasValue) throw new InvalidDataException("Rolling walk-forward mode requires StepSizeDays.");
            var stepSize = request.StepSizeDays.GetValueOrDefault();
            if (stepSize < outOfSampleDays)
            {
                throw new ArgumentOutOfRangeException(nameof(request), $"StepSizeDays must be at least {outOfSampleDays} days.");
            }
            var cursor = start;
            var windowNumber = 1;
            // A window occupies windowSize plus PurgeGapDays days counted from cursor, and its
            // last day must not pass end. With 10 days and a 2-day gap, the window fits while
            // cursor plus 11 days is on or before end.
            while (cursor.AddDays(windowSize + request.PurgeGapDays - 1) <= end)
            {
                var inSampleStart = cursor;
                var inSampleEnd = EndOfDay(cursor.AddDays(inSampleDays - 1));
                // The purge gap starts one tick after the in-sample end, so the periods touch
                // without overlapping.
                var purgeGapStart = inSampleEnd.AddTicks(1);
                var purgeGapEnd = purgeGapStart.AddDays(request.PurgeGapDays);
                // Out-of-sample starts exactly where the purge gap ends. With a 0-day gap, purge
                // start and end are the same instant.
                var outOfSampleStart = purgeGapEnd;
                var outOfSampleEnd = EndOfDay(outOfSampleStart.AddDays(outOfSampleDays - 1));
                windows.Add(new WalkForwardWindow { WindowNumber = windowNumber++, InSampleStart = inSampleStart, InSampleEnd = inSampleEnd, PurgeGapStart = purgeGapStart, PurgeGapEnd = purgeGapEnd, OutOfSampleStart = outOfSampleStart, OutOfSampleEnd = outOfSampleEnd, Status = "Pending" });
                cursor = cursor.AddDays(stepSize);
                // The loop stops at the requested count or when the next window no longer fits,
                // whichever comes first.
                if (windows.Count >= request.NumberOfWindows) break;
            }
            return WalkForwardConfigValidator.Validate(request, windows);
        }
        if (request.Mode != WalkForwardMode.Anchored) throw new ArgumentOutOfRangeException(nameof(request), request.Mode, "Unsupported walk-forward mode.");
        // The span counts both end days: Jan 1 to Jan 31 is 31 days. The checked cast throws
        // rather than wrapping on a huge range.
        var spanDays = checked((int)(end - start).TotalDays + 1);
        // Spans of one day or less, and non-positive window counts, give an empty list.
        if (spanDays <= 1 || request.NumberOfWindows <= 0) return WalkForwardConfigValidator.Validate(request, windows);
        var fit = FindFit(spanDays, request.NumberOfWindows, request.InSampleRatio, request.PurgeGapDays);
        if (fit is null) return WalkForwardConfigValidator.Validate(request, windows);
        var (firstInSampleDays, stepDays) = fit.Value;
        // Every anchored window starts its in-sample period at the same start date, and each
        // out-of-sample block moves forward by stepDays. With the fit (12, 6) and a 1-day gap from
        // Jan 1, window 1 tests Jan 14 to Jan 19 and window 3 tests Jan 26 to Jan 31.
        for (var index = 0; index < request.NumberOfWindows; index++)
        {
            var outOfSampleStart = start.AddDays(firstInSampleDays + request.PurgeGapDays + index * stepDays);
            // The purge gap sits right before each out-of-sample block, and in-sample ends one
            // tick before it.
            var purgeGapStart = outOfSampleStart.AddDays(-request.PurgeGapDays);
            windows.Add(new WalkForwardWindow { WindowNumber = index + 1, InSampleStart = start, InSampleEnd = purgeGapStart.AddTicks(-1), PurgeGapStart = purgeGapStart, PurgeGapEnd = outOfSampleStart, OutOfSampleStart = outOfSampleStart, OutOfSampleEnd = EndOfDay(outOfSampleStart.AddDays(stepDays - 1)), Status = "Pending" });
        }
        return WalkForwardConfigValidator.Validate(request, windows);
    }
    /// <summary>
    /// Searches equal out-of-sample lengths and returns the first window's in-sample length with
    /// the out-of-sample length that AcquireLease uses as its step.
    /// </summary>
    private static (int InSampleDays, int OutOfSampleDays)? FindFit(int spanDays, int windows, double inSampleRatio, int purgeGapDays)
    {
        var availableDays = spanDays - purgeGapDays;
        // Integer division caps out-of-sample days so at least one in-sample day is left; a null
        // result means even one day per window does not fit.
        var maxOutDays = (availableDays - 1) / windows;
        if (maxOutDays < 1) return null;
        var bestOutDays = 1;
        var bestScore = double.PositiveInfinity;
        // Each candidate length is scored by how far the first window's in-sample share is from
        // the ratio, and the smallest score wins. Ties keep the shorter length. Example: span 31,
        // gap 1, 3 windows and ratio 0.7 leave 30 days. d=5 scores |15/20-0.7|=0.05 and d=6 scores
        // |12/18-0.7|≈0.033, so the result is (12, 6).
        for (var outDays = 1; outDays <= maxOutDays; outDays++)
        {
            var inDays = availableDays - (windows * outDays);
            var score = Math.Abs((double)inDays / (inDays + outDays) - inSampleRatio);
            if (score < bestScore) { bestScore = score; bestOutDays = outDays; }
        }
        return (availableDays - (windows * bestOutDays), bestOutDays);
    }
    /// <summary>
    /// Collection expressions and the new dictionary give each optimization request its own lists,
    /// so changes made by an optimization do not touch the walk-forward request. Fixed parameters
    /// are keyed case-insensitively.
    /// </summary>
    private static OptimizationRequest BuildOptimizationRequest(WalkForwardRequest request, DateTime start, DateTime end, List<ParameterRange> parameters) => new()
    {
        Algorithm = request.Algorithm, Folder = request.Folder, Instruments = [.. request.Instruments], PrimaryInstrumentId = request.PrimaryInstrumentId, ExecutionAccounts = [.. request.ExecutionAccounts], MarginSchedules = [.. request.MarginSchedules], PortfolioReportingCurrency = request.PortfolioReportingCurrency, FillStyleDefaults = request.FillStyleDefaults, CurrencyConversionRoutes = [.. request.CurrencyConversionRoutes], StartDate = start, EndDate = end, Parameters = parameters, FixedParameters = new Dictionary<string, object>(request.FixedParameters, StringComparer.OrdinalIgnoreCase), TargetMetric = request.TargetMetric, Strategy = request.OptimizationStrategy, GridSearchConfig = request.GridSearchConfig, GeneticConfig = request.GeneticConfig, MaxDegreeOfParallelism = request.MaxDegreeOfParallelism, WarmupDays = request.WarmupDays, MaxDrawdownStopPct = request.MaxDrawdownStopPct, MaxDrawdownFromStartPct = request.MaxDrawdownFromStartPct, AlgorithmDispatchMode = request.AlgorithmDispatchMode, IndicatorHistoryDepth = request.IndicatorHistoryDepth, SimulationSeed = request.SimulationSeed, SimulationStartTimeUtc = request.SimulationStartTimeUtc, RunOn = request.RunOn, TerminalPositionHandling = request.TerminalPositionHandling, FuturesAutoRoll = request.FuturesAutoRoll, ContinuousRollHandling = request.ContinuousRollHandling, ContinuousPriceMode = request.ContinuousPriceMode
    };
    internal static MetricSummary SummarizeWindows(IReadOnlyCollection<WalkForwardWindow> windows)
    {
        // Only windows with status "Completed" count; with none, the default value is returned.
        ArgumentNullException.ThrowIfNull(windows); var completed = windows.Where(w => w.Status == "Completed").ToArray(); if (completed.Length == 0) return default;
        // Degradation is averaged only over completed windows that have a value. The last field
        // averages the out-of-sample metric of that same subset so the two averages describe the
        // same windows.
        var robust = completed.Select(w => w.InSampleMetric).ToArray(); var outOfSample = completed.Select(w => w.OutOfSampleMetric).ToArray(); var linked = completed.Where(w => w.BacktestDegradationPct is not null).Select(w => (w.BacktestDegradationPct!.Value, w.OutOfSampleMetric)).ToArray(); return new(robust.Average(), outOfSample.Average(), linked.Length == 0 ? null : linked.Average(p => p.Value), outOfSample.Min(), outOfSample.Max(), linked.Length == 0 ? null : linked.Average(p => p.OutOfSampleMetric));
    }
    public static WalkForwardStatusResponse CreateStatusResponse(WalkForwardResultResponse result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Builds the status from a stored result, which carries no live progress: phase mirrors
        // status and progress is 100 only for terminal statuses, otherwise 0.
        return new WalkForwardStatusResponse
        {
            Id = result.Id,
            Status = result.Status,
            StartedAt = result.StartedAt,
            CompletedAt = result.CompletedAt,
            Algorithm = result.Algorithm,
            Instruments = result.Instruments.ToList(),
            PrimaryInstrumentId = result.PrimaryInstrumentId,
            ExecutionAccounts = result.ExecutionAccounts.ToList(),
            MarginSchedules = result.MarginSchedules.ToList(),
            PortfolioReportingCurrency = result.PortfolioReportingCurrency,
            CurrencyConversionRoutes = result.CurrencyConversionRoutes.ToList(),
            PurgeGapDays = result.PurgeGapDays,
            InnerValidation = result.InnerValidation,
            MinimumInSampleTrades = result.MinimumInSampleTrades,
            Mode = result.Mode,
            CurrentWindow = result.Windows
                .Where(window => !string.IsNullOrEmpty(window.ValidationBacktestId))
                .Select(window => window.WindowNumber)
                .Prepend(result.CompletedWindows)
                .Max(),
            TotalWindows = result.TotalWindows,
            CurrentPhase = result.Status,
            ProgressPercent = IsTerminalStatus(result.Status) ? 100 : 0,
            Error = result.Error,
            AverageOutOfSampleMetric = result.AverageOutOfSampleMetric,
            RobustnessScore = result.RobustnessScore,
            WindowArtifacts = result.Windows
                .Where(window => !string.IsNullOrEmpty(window.ValidationBacktestId))
                .Select(WalkForwardWindowArtifactsDto.From)
                .ToList()
        };
    }

    internal static bool ApplyWindowStatus(IEnumerable<WalkForwardWindow> windows, string status, string error)
    {
        // Only "Failed" and "Cancelled" are applied, and only to windows still "Pending" or
        // "Running". An existing error is kept, and the result tells whether any window changed.
        var changed = false; if (status != "Failed" && status != "Cancelled") return false; foreach (var w in windows.Where(w => w.Status is "Pending" or "Running")) { w.Status = status; if (w.Error is null) w.Error = error; changed = true; } return changed;
    }

    public WalkForwardHistoryEntry CreateHistoryEntry(WalkForwardJob job)
    {
        // The lock gives a consistent snapshot of the job's status, counters and windows while the
        // background run may be updating them.
        lock (job.SyncRoot)
        {
            return new WalkForwardHistoryEntry
            {
                Id = job.Id,
                Status = job.Status.ToString(),
                StartedAt = job.StartedAt ?? job.CreatedAt,
                CompletedAt = job.CompletedAt,
                Error = job.Error,
                Algorithm = job.Request.Algorithm,
                Instruments = job.Request.Instruments.ToList(),
                PrimaryInstrumentId = job.Request.PrimaryInstrumentId,
                ExecutionAccounts = job.Request.ExecutionAccounts.ToList(),
                MarginSchedules = job.Request.MarginSchedules.ToList(),
                PortfolioReportingCurrency = job.Request.PortfolioReportingCurrency,
                CurrencyConversionRoutes = job.Request.CurrencyConversionRoutes.ToList(),
                PurgeGapDays = job.Request.PurgeGapDays,
                Mode = job.Request.Mode.ToString(),
                TotalWindows = job.TotalWindows,
                CompletedWindows = job.CompletedWindows,
                FailedWindows = job.FailedWindows,
                AverageOutOfSampleMetric = job.AverageOutOfSampleMetric,
                RobustnessScore = job.RobustnessScore,
                TargetMetric = job.Request.TargetMetric.ToString(),
                AnalysisStartDate = job.Request.StartDate,
                AnalysisEndDate = job.Request.EndDate,
                StitchedOutOfSampleReturnPct = WalkForwardBacktestSummaries.StitchedOutOfSampleReturnPct(job.Windows),
                DataResolution = ResolvePrimaryInstrument(job.Request.Instruments, job.Request.PrimaryInstrumentId)?.DataResolution,
                DataFeedId = ResolvePrimaryInstrument(job.Request.Instruments, job.Request.PrimaryInstrumentId)?.DataFeedId,
                BatchId = job.BatchId,
                BatchName = job.BatchName
            };
        }
    }

    /// <summary>
    /// Within the lock, returns the existing drain task on repeat calls; the cancellation and
    /// per-job cancels below it still run every time.
    /// </summary>
    private Task BeginShutdown()
    {
        WalkForwardJob[] jobs;
        Task drain;
        lock (_backgroundTasksGate)
        {
            if (_drainStarted is not null) return _drainStarted;
            Volatile.Write(ref _terminalBroadcastDrainRequested, 1);
            jobs = _jobs.Values.ToArray();
            // With nothing pending, the drained signal completes here, because no broadcast
            // remains to complete it later.
            if (_pendingTerminalBroadcasts == 0) _terminalBroadcastsDrained.TrySetResult();
            // The drain is started before cancelling, so it is already waiting when jobs begin
            // reaching terminal states.
            drain = _drainStarted = Task.Run(DrainAsync);
        }
        try
        {
            // Cancel runs the registered callbacks and throws an AggregateException if any of them
            // fail. Those exceptions are kept for DrainAsync to report instead of stopping
            // shutdown here.
            _backgroundCancellation.Cancel();
        }
        catch (AggregateException ex)
        {
            lock (_backgroundTasksGate)
            {
                _backgroundStartupFailures.AddRange(ex.Flatten().InnerExceptions);
            }
        }
        // The jobs are cancelled outside the gate, using the snapshot taken inside it.
        foreach (var job in jobs)
        {
            job.CancelJob();
        }
        return drain;
    }

    private async Task NotifyJobCompleteAsync(WalkForwardJob job)
    {
        var ws = _webSocketHandler;
        if (_terminalBroadcastAsync is null && ws is null) return;
        try
        {
            // A configured hook takes over completely; the WebSocket messages below are then not
            // sent.
            if (_terminalBroadcastAsync is not null)
            {
                await _terminalBroadcastAsync(job).ConfigureAwait(false);
                return;
            }
            WalkForwardJobStatus status;
            double? robustnessScore;
            double? averageOutOfSampleMetric;
            string? error;
            // Fields are copied under the job lock so the broadcast reports one consistent state.
            lock (job.SyncRoot)
            {
                status = job.Status;
                robustnessScore = job.RobustnessScore;
                averageOutOfSampleMetric = job.AverageOutOfSampleMetric;
                error = job.Error;
            }
            await ws!.BroadcastWalkForwardCompleteAsync(
                job.Id,
                status.ToString(),
                robustnessScore,
                averageOutOfSampleMetric,
                error).ConfigureAwait(false);
            // Sends a second, separate message to every client saying the walk-forward history
            // changed for this job.
            await ws.BroadcastToAllAsync(new HistoryUpdatedWsMessage
            {
                Category = "WalkForward",
                ResourceId = job.Id
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to broadcast walk-forward completion for job {JobId} (status={Status})",
                job.Id, job.Status);
        }
    }

    private async Task BroadcastWalkForwardProgressAsync(WalkForwardJob job)
    {
        if (_webSocketHandler is null)
        {
            return;
        }
        try
        {
            int currentWindow;
            int totalWindows;
            string? currentPhase;
            double progressPercent;
            string? phase;
            RunDataPreparationStatusDto? dataPreparation;
            lock (job.SyncRoot)
            {
                currentWindow = job.CurrentWindow;
                totalWindows = job.TotalWindows;
                currentPhase = job.CurrentPhase;
                // Data preparation status is only sent before the first window starts, while
                // CurrentWindow is still 0.
                dataPreparation = currentWindow == 0 ? job.DataPreparation : null;
                progressPercent = job.ProgressPercent;
                phase = job.Phase;
            }
            await _webSocketHandler.BroadcastWalkForwardProgressAsync(
                job.Id, currentWindow, totalWindows, currentPhase, progressPercent, phase,
                dataPreparation).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast walk-forward progress for job {JobId}", job.Id);
        }
    }

    private async Task NotifyWindowCompleteAsync(WalkForwardJob job, WalkForwardWindow window)
    {
        if (_webSocketHandler is null) return;
        try
        {
            WalkForwardWindow snapshot;
            lock (job.SyncRoot)
            {
                // Copies the window under the job lock so the values sent cannot change partway
                // through the broadcast.
                snapshot = SnapshotWindow(window);
            }
            await _webSocketHandler.BroadcastWalkForwardWindowCompleteAsync(
                job.Id,
                snapshot.WindowNumber, snapshot.InSampleMetric, snapshot.OutOfSampleMetric,
                snapshot.OptimizedParameters, snapshot.OptimizationId,
                snapshot.ValidationBacktestId, snapshot.InSampleBacktestId, snapshot.InSampleSummary).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast walk-forward window {WindowNumber} for job {JobId}", window.WindowNumber, job.Id);
        }
    }

    private async Task DrainAsync()
    {
        var failures = new List<Exception>();
        var activeJobs = Array.Empty<WalkForwardJob>();
        try
        {
            try
            {
                // The order matters. Terminal broadcasts finish first, then remaining jobs are
                // cancelled and tracked tasks awaited, and only then are job terminal states
                // observed.
                await ObserveAsync(_terminalBroadcastsDrained.Task, failures).ConfigureAwait(false);
                Task[] backgroundTasks;
                lock (_backgroundTasksGate)
                {
                    // Only jobs whose terminal state has not completed are cancelled and awaited
                    // again.
                    activeJobs = _jobs.Values.Where(job => !job.TerminalState.IsCompleted).ToArray();
                    backgroundTasks = _backgroundTasks.ToArray();
                }
                foreach (var job in activeJobs)
                {
                    job.CancelJob();
                }
                try
                {
                    // Task faults are ignored here; this only waits until every tracked task has
                    // ended.
                    await Task.WhenAll(backgroundTasks).ConfigureAwait(false);
                }
                catch
                {
                }
                // Failures recorded during cancellation are taken only after the tasks have
                // stopped, so none are missed.
                lock (_backgroundTasksGate)
                {
                    failures.AddRange(_backgroundStartupFailures);
                    _backgroundStartupFailures.Clear();
                }
                await ObserveAsync(Task.WhenAll(activeJobs.Select(job => job.TerminalState)), failures).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AddFailure(failures, ex);
            }
        }
        finally
        {
            // The finally block runs even when the waits fail: every job is cancelled and
            // disposed, the registry is emptied, and the background token source is released.
            foreach (var job in _jobs.Values)
            {
                try
                {
                    job.CancelExecution();
                    job.Dispose();
                }
                catch (Exception ex)
                {
                    AddFailure(failures, ex);
                }
            }
            _jobs.Clear();
            _backgroundCancellation.Dispose();
        }
        if (failures.Count > 0)
        {
            // Every collected failure is reported together after cleanup has finished.
            throw new AggregateException("Walk-forward background work failed during shutdown.", failures);
        }
    }

    private async Task CancelBacktestAsync(string backtestId)
    {
        // An unknown backtest id is a no-op.
        if (_backtestService.GetJob(backtestId) is null) return;
        // CancellationToken.None means the cancel request and the wait for the backtest to stop
        // are never cut short.
        await _backtestService.RequestCallerOwnedCancellationAsync(backtestId, CancellationToken.None).ConfigureAwait(false);
        await _backtestService.WaitForTerminalStateAsync(backtestId, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns candidates only when exactly candidateCount come back; every other outcome throws
    /// with a message explaining the shortfall.
    /// </summary>
    private static async Task<IReadOnlyList<OptimizationCandidate>> LoadTradeFilteredCandidatesAsync(
        OptimizationResultSerializer resultSerializer, string jobId, int candidateCount, int? maxTrades,
        WalkForwardInSampleTradeRule? rule, object syncRoot)
    {
        var outcome = await resultSerializer.LoadTopCandidatesAsync(jobId, candidateCount, maxTrades).ConfigureAwait(false);
        if (outcome.Candidates.Count == candidateCount)
        {
            return outcome.Candidates;
        }
        // Without a trade threshold, a shortfall cannot come from the trade rule.
        if (!maxTrades.HasValue)
        {
            throw new InvalidOperationException("The optimization did not return the requested number of candidates.");
        }
        var minimumTrades = maxTrades.GetValueOrDefault();
        // If the threshold skipped nothing, the shortfall has another cause and gets the generic
        // message.
        if (outcome.SkippedForTrades <= 0)
        {
            throw new InvalidOperationException("The optimization did not return the requested number of candidates.");
        }
        if (rule is not null)
        {
            // The highest trade count seen is stored on the rule under the job's lock so readers
            // of the job see it consistently.
            lock (syncRoot)
            {
                rule.MostTrades = outcome.MostTrades;
            }
        }
        // The message depends on whether some candidates qualified or none did.
        throw new InvalidOperationException(outcome.Candidates.Count != 0
            ? FormatTradeRuleShortfall(outcome.Candidates.Count, minimumTrades, candidateCount)
            : FormatNoEligibleCandidates(minimumTrades, outcome.MostTrades));
    }

    private static async Task ObserveAsync(Task task, List<Exception> exceptions)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // task.Exception is preferred because it holds every inner failure, whereas await
            // rethrows only the first.
            AddFailure(exceptions, task.Exception ?? ex);
        }
    }

    private async Task PrepareDataAsync(WalkForwardJob job, CancellationToken cancellationToken)
    {
        // The service's own data preparation wins over the backtest service's. With neither, the
        // method returns without setting DataPrepared.
        var dataPreparation = _dataPreparation ?? _backtestService.DataPreparation;
        if (dataPreparation is null) return;
        var result = await dataPreparation.PrepareAsync(
            RunDataPreparationRequest.ForWalkForward(job.Id, job.Request, job.Windows),
            async status =>
            {
                // Progress callbacks store the latest status and broadcast it immediately.
                job.DataPreparation = status;
                await BroadcastWalkForwardProgressAsync(job);
            }, cancellationToken).ConfigureAwait(false);
        lock (job.SyncRoot)
        {
            job.DataPrepared = true;
            // Only warnings the job does not already hold are added, so repeated runs do not
            // duplicate them.
            job.Warnings.AddRange(result.Warnings.Where(message => !job.Warnings.Contains(message)));
            // Phase fields change only when the preparation actually checked data.
            if (result.Checked)
            {
                job.DataPreparation = result.Status;
                job.Phase = "DataPreparation";
                if (job.CurrentPhase == PreparingDataPhase)
                {
                    job.CurrentPhase = "PreparingWindow";
                }
            }
        }
    }

    private async Task PersistJobAsync(
        WalkForwardJob job,
        bool rethrowOnFailure,
        WalkForwardJobStatus? status = null,
        DateTime? startedAt = null)
    {
        if (_serializer is null) return;
        // The per-job gate keeps one save at a time for a job, so concurrent saves never
        // interleave their writes.
        await job.PersistenceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _serializer.SaveAsync(CreateResultResponse(job, status, startedAt)).ConfigureAwait(false);
        }
        catch (Exception ex) when (!rethrowOnFailure)
        {
            _logger.LogWarning(ex, "Failed to persist walk-forward result for job {JobId}", job.Id);
        }
        finally
        {
            job.PersistenceGate.Release();
        }
    }

    private async Task<WalkForwardBacktestSummary?> LoadBacktestSummaryAsync(string backtestId)
    {
        // Returns null for a blank id, when no result serializer is configured, or when no header
        // is stored.
        if (string.IsNullOrWhiteSpace(backtestId) || _resultSerializer is null) return null;
        try
        {
            var header = await _resultSerializer.LoadResultHeaderAsync(backtestId).ConfigureAwait(false);
            return header is null ? null : WalkForwardBacktestSummaries.FromResult(header.Header, true, null);
        }
        catch (Exception ex) when (IsRecoverableLoadFailure(ex))
        {
            _logger.LogWarning(ex, "Failed to load backtest summary {BacktestId}", backtestId);
            return null;
        }
    }

    public async Task<WalkForwardJob?> WaitForTerminalStateAsync(string jobId, CancellationToken cancellationToken)
    {
        // Unknown ids return null. The token cancels only this wait, not the job.
        if (!_jobs.TryGetValue(jobId, out var job)) return null;
        await job.TerminalState.WaitAsync(cancellationToken).ConfigureAwait(false);
        return job;
    }
}
