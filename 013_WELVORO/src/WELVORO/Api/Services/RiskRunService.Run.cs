/*
 * Runs risk analyses through an in-process queue and keeps one JSON file per run. SubmitAsync
 * writes the queued run to disk. Under the queue lock it then adds the run to the run map, gives
 * it an execution state and appends its id to the queue, and it releases the execution semaphore
 * once. The hosted loop in ExecuteAsync wakes on each release, takes the oldest queued id and runs
 * it to the end before it waits again, so analyses run one at a time in submission order. Every
 * later change of state replaces the in-memory record and rewrites the file, and FinishAsync also
 * completes the waiter that RunToCompletionAsync awaits.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Core.Risk;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The risk-run executor: a submitted run is validated, stored as
/// <c>&lt;data folder&gt;/risk-runs/&lt;id&gt;.risk-run.json</c> and queued; the hosted loop works the
/// queue one run at a time through the factor or liquidity analysis its source kind names, and
/// stores every change of state in the same file.
/// </summary>
public sealed partial class RiskRunService
{
    /// <summary>
    /// Queued and running are the live states. The other three are final and are set only through
    /// FinishAsync.
    /// </summary>
    public const string StatusQueued = "queued";
    public const string StatusRunning = "running";
    public const string StatusSucceeded = "succeeded";
    public const string StatusFailed = "failed";
    public const string StatusCancelled = "cancelled";

    /// <summary>
    /// Counts only ids still waiting in the queue. The loop removes an id before running it, so a
    /// running run does not count, and a ninth submission while eight wait gets a 429.
    /// </summary>
    private const int MaxQueuedRuns = 8;
    /// <summary>
    /// ListAsync accepts a limit from 1 to this value.
    /// </summary>
    private const int MaxListLimit = 500;
    /// <summary>
    /// Codes carried by RiskRunException: one for a full queue at submit, and the ones
    /// RunToCompletionAsync and Classify fall back on for cancelled or unclassified runs.
    /// </summary>
    private const string QueueFullCode = "risk_run_queue_full";
    private const string RunCancelledCode = "risk_run_cancelled";
    private const string RunFailedCode = "risk_run_failed";

    public RiskRunService(
        FactorRiskAnalysisService factorRiskService,
        LiquidityRiskAnalysisService liquidityRiskService,
        WelvoroConfiguration configuration,
        ILogger<RiskRunService> logger)
    {
        _factorRiskService = factorRiskService;
        _liquidityRiskService = liquidityRiskService;
        _logger = logger;
        // SaveRunAsync creates this folder on the first write, so it need not exist at start.
        _storageRoot = Path.Combine(configuration.DataFolder, "risk-runs");
        // One release per queued run; the loop takes one run from the queue per release.
        _executionSemaphore = new SemaphoreSlim(0);
    }

    /// <summary>
    /// Returns as soon as the run is stored and queued, without waiting for the analysis. A request
    /// that fails validation throws before anything is written or queued.
    /// </summary>
    public async Task<RiskRun> SubmitAsync(RiskRunStartRequest request, CancellationToken ct)
    {
        ValidateStartRequest(request);
        // The id is a new GUID in format N, which is 32 lower-case hex digits, the exact shape
        // ValidateRunId accepts later. A null or empty name falls back to the source kind.
        var run = new RiskRun
        {
            Id = Guid.NewGuid().ToString("N"),
            SchemaVersion = 1,
            Name = string.IsNullOrEmpty(request.Name) ? request.SourceKind : request.Name,
            SourceKind = request.SourceKind,
            Status = StatusQueued,
            Stage = StatusQueued,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Request = request,
        };

        // The lock covers the cap check, the file write and the three collection updates together,
        // so two concurrent submissions cannot both pass the cap.
        await _queueSemaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_queuedRunIds.Count >= MaxQueuedRuns)
                throw new RiskRunException(StatusCodes.Status429TooManyRequests, QueueFullCode,
                    "Too many risk runs are queued. Retry later.");
            // The file is written before the run enters any map or the queue. If the write throws,
            // nothing is queued and the semaphore is not released.
            await SaveRunAsync(run, ct).ConfigureAwait(false);
            _runs[run.Id] = run;
            _executions[run.Id] = new RunExecutionState();
            _queuedRunIds.AddLast(run.Id);
        }
        finally
        {
            _queueSemaphore.Release();
        }

        // Released after the lock and only once the id is queued. The loop therefore always finds
        // this id, unless CancelAsync removed it first.
        _executionSemaphore.Release();
        return run;
    }

    /// <summary>Submits a run and waits for its end; a run that does not succeed throws its error.</summary>
    public async Task<RiskRun> RunToCompletionAsync(RiskRunStartRequest request, CancellationToken ct)
    {
        var submitted = await SubmitAsync(request, ct).ConfigureAwait(false);
        // Waits on the completion source that FinishAsync sets. The caller's token only ends this
        // wait; it does not cancel the run.
        var run = await _executions[submitted.Id].Completion.Task.WaitAsync(ct).ConfigureAwait(false);
        // Succeeded returns the run, and cancelled throws 409. Any other final state rethrows the
        // status, code and message stored by Classify, and defaults to 500 with the generic
        // failure code when those are missing.
        return run.Status switch
        {
            StatusSucceeded => run,
            StatusCancelled => throw new RiskRunException(StatusCodes.Status409Conflict, RunCancelledCode,
                "The risk run was cancelled."),
            _ => throw new RiskRunException(run.ErrorStatusCode ?? StatusCodes.Status500InternalServerError,
                run.ErrorCode ?? RunFailedCode, run.Error ?? "The risk run failed."),
        };
    }

    public async Task<IReadOnlyList<RiskRunSummary>> ListAsync(int limit, CancellationToken ct, bool includeResult = false)
    {
        // A limit outside 1 to 500 throws before any file is read.
        if (limit < 1 || limit > MaxListLimit)
            throw new ArgumentOutOfRangeException(nameof(limit), $"Limit must be between 1 and {MaxListLimit}.");

        var runs = new Dictionary<string, RiskRun>(StringComparer.Ordinal);
        // A missing folder only means that no runs are stored yet.
        if (Directory.Exists(_storageRoot))
        {
            foreach (var path in Directory.EnumerateFiles(_storageRoot, "*.risk-run.json"))
            {
                try
                {
                    // A file that fails as InvalidDataException is logged and skipped, so one
                    // damaged file does not fail the whole listing. Any other exception from
                    // loading still propagates.
                    var stored = await LoadRunAsync(path, ct).ConfigureAwait(false);
                    runs[stored.Id] = stored;
                }
                catch (InvalidDataException exception)
                {
                    _logger.LogWarning("Skipping unreadable risk run file {Path}: {Message}", path, exception.Message);
                }
            }
        }

        // Runs of this process are newer than their files whenever a write is still pending.
        foreach (var (id, run) in _runs)
            runs[id] = run;

        // Sorts newest first and breaks ties by ordinal id, so the order stays stable. For
        // example, with limit 2 and runs created at t1 < t2 = t2, the two t2 runs come back in id
        // order.
        return runs.Values
            .OrderByDescending(run => run.CreatedAtUtc)
            .ThenBy(run => run.Id, StringComparer.Ordinal)
            .Take(limit)
            .Select(ToSummary)
            .ToList();
    }

    public async Task<RiskRun> GetAsync(string id, CancellationToken ct)
    {
        // A malformed id throws ArgumentException before any lookup, so only 32 hex characters are
        // ever joined into a file path.
        ValidateRunId(id);
        // The in-memory record is read first because it carries the latest state of runs from this
        // process; the file is read only otherwise.
        if (_runs.TryGetValue(id, out var run))
            return run;

        var path = RunPath(id);
        if (!File.Exists(path))
            throw new RiskRunException(StatusCodes.Status404NotFound, ErrorCodes.ResourceNotFound,
                "Risk run was not found.");
        return await LoadRunAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A queued run leaves the queue and ends cancelled at once; a running run is asked to stop and
    /// ends cancelled when its analysis gives up; a finished run is returned as it is.
    /// </summary>
    public async Task<RiskRun> CancelAsync(string id, CancellationToken ct)
    {
        // GetAsync has already validated the id, and it throws 404 for a run it cannot find.
        var run = await GetAsync(id, ct).ConfigureAwait(false);
        // Only a live run that has an execution state in this process can be cancelled. A finished
        // run, or a run known only from its file, is returned unchanged.
        if (run.Status is not (StatusQueued or StatusRunning) || !_executions.TryGetValue(id, out var state))
            return run;

        // Removing the id under the queue lock settles the race with the loop. If the loop has not
        // taken the id yet it never will, so the run is finished as cancelled right here.
        await _queueSemaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_queuedRunIds.Remove(id))
            {
                return await FinishAsync(_runs[id], StatusCancelled, null, null, null, state).ConfigureAwait(false);
            }
        }
        finally
        {
            _queueSemaphore.Release();
        }

        // The loop already took the id, so the run is signalled through its token. The current
        // record is returned, and its status changes once the analysis observes the cancellation.
        state.Cancellation.Cancel();
        return _runs[id];
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Each pass handles one release: wait, take the head of the queue, then run it fully
        // before the next wait, so at most one analysis runs at a time.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _executionSemaphore.WaitAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A stop request while the loop is idle ends it quietly.
                return;
            }

            string? id;
            await _queueSemaphore.WaitAsync(stoppingToken).ConfigureAwait(false);
            try
            {
                // Takes the oldest id first.
                id = _queuedRunIds.First?.Value;
                if (id is not null)
                    _queuedRunIds.RemoveFirst();
            }
            finally
            {
                _queueSemaphore.Release();
            }

            // A cancelled run already left the queue, so its release finds nothing to do.
            if (id is not null)
                await ExecuteRunAsync(id, stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task ExecuteRunAsync(string id, CancellationToken stoppingToken)
    {
        var state = _executions[id];
        // The analysis sees this linked token, which fires on host stop or on CancelAsync for this
        // run.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, state.Cancellation.Token);
        // The running state goes into memory first, so readers see it even before the file write
        // below finishes.
        var run = _runs[id] with { Status = StatusRunning, Stage = "analysis", StartedAtUtc = DateTimeOffset.UtcNow };
        _runs[id] = run;
        try
        {
            // File writes use CancellationToken.None so that a stop request cannot interrupt a
            // state write. A failing write here is caught below and ends the run as failed.
            await SaveRunAsync(run, CancellationToken.None).ConfigureAwait(false);
            var request = run.Request!;
            var ct = linked.Token;
            // The source kind picks the analysis and the part of the request it reads. Factor
            // results go to FactorResult and liquidity results to LiquidityResult. Any kind not
            // matched earlier falls to the liquidity holdings analysis.
            run = run.SourceKind switch
            {
                RiskRunSourceKinds.Research => run with { FactorResult = await _factorRiskService.AnalyzeResearchAsync(request.FactorResearch!, ct).ConfigureAwait(false) },
                RiskRunSourceKinds.Holdings => run with { FactorResult = await _factorRiskService.AnalyzeHoldingsAsync(request.FactorHoldings!, ct).ConfigureAwait(false) },
                RiskRunSourceKinds.Account => run with { FactorResult = await _factorRiskService.AnalyzeAccountAsync(request.FactorPortfolio!, ct).ConfigureAwait(false) },
                RiskRunSourceKinds.RecentBars => run with { LiquidityResult = await _liquidityRiskService.AnalyzeBarsAsync(request.LiquidityResearch!, ct).ConfigureAwait(false) },
                _ => run with { LiquidityResult = await _liquidityRiskService.AnalyzeHoldingsAsync(request.LiquidityHoldings!, ct).ConfigureAwait(false) },
            };
            await FinishAsync(run, StatusSucceeded, null, null, null, state).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (state.Cancellation.IsCancellationRequested || stoppingToken.IsCancellationRequested)
        {
            // Counts as cancelled only when this run's token or the host's token was signalled. An
            // OperationCanceledException from any other source reaches the general handler, which
            // Classify turns into 500.
            await FinishAsync(run, StatusCancelled, null, null, null, state).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Only statuses of 500 and above are logged with the exception. Lower statuses are
            // stored on the run with their message only.
            var (status, code) = Classify(exception, run.SourceKind);
            if (status >= StatusCodes.Status500InternalServerError)
                _logger.LogError(exception, "Risk run {Id} failed", id);
            await FinishAsync(run, StatusFailed, status, code, exception.Message, state).ConfigureAwait(false);
        }
    }

    /// <summary>The same status and code that the risk endpoints give the exception.</summary>
    private static (int Status, string Code) Classify(Exception exception, string sourceKind) => exception switch
    {
        RiskRunException e => (e.StatusCode, e.Code),
        FactorRiskException e => (e.Code == ErrorCodes.FactorDataNotFound ? StatusCodes.Status404NotFound
            : e.Code == ErrorCodes.DataMissing ? StatusCodes.Status400BadRequest
            : StatusCodes.Status422UnprocessableEntity, e.Code),
        LiquidityRiskException e => (StatusCodes.Status400BadRequest, e.Code),
        ArgumentException => (StatusCodes.Status400BadRequest, ErrorCodes.ValidationFailed),
        OverflowException => (StatusCodes.Status400BadRequest, ErrorCodes.LiquidityRequestTooLarge),
        InvalidDataException or NotSupportedException => (StatusCodes.Status422UnprocessableEntity,
            sourceKind is RiskRunSourceKinds.RecentBars or RiskRunSourceKinds.LiquidityHoldings
                ? ErrorCodes.LiquidityMarketData
                : ErrorCodes.DataMissing),
        IOException or UnauthorizedAccessException => (StatusCodes.Status503ServiceUnavailable, ErrorCodes.ServiceUnavailable),
        _ => (StatusCodes.Status500InternalServerError, RunFailedCode),
    };

    /// <summary>
    /// The single end point for every outcome. It stamps the final status, stage "done" and
    /// completion time, and sets the three error fields; success and cancellation pass nulls, which
    /// clear them. It then replaces the record, writes the file and releases the waiter.
    /// </summary>
    private async Task<RiskRun> FinishAsync(RiskRun run, string status, int? errorStatus, string? errorCode, string? error,
        RunExecutionState state)
    {
        run = run with
        {
            Status = status,
            Stage = "done",
            CompletedAtUtc = DateTimeOffset.UtcNow,
            ErrorStatusCode = errorStatus,
            ErrorCode = errorCode,
            Error = error,
        };
        _runs[run.Id] = run;
        try
        {
            // An IOException while storing is only logged, so waiters are still released and the
            // in-memory record keeps the final state for this process.
            await SaveRunAsync(run, CancellationToken.None).ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            _logger.LogWarning("Risk run {Id} could not be stored: {Message}", run.Id, exception.Message);
        }

        // TrySetResult ignores any second completion, so a run keeps the first result it was
        // finished with.
        state.Completion.TrySetResult(run);
        return run;
    }

    private async Task SaveRunAsync(RiskRun run, CancellationToken ct)
    {
        Directory.CreateDirectory(_storageRoot);
        var path = RunPath(run.Id);
        var temporaryPath = path + ".tmp";
        // The JSON goes to a .tmp sibling, which then replaces the run file in one move with
        // overwrite. Readers see the previous or the new full document rather than a half-written
        // one.
        await File.WriteAllTextAsync(temporaryPath, WelvoroJsonSerializer.Serialize(run), ct).ConfigureAwait(false);
        File.Move(temporaryPath, path, true);
    }

    private string RunPath(string id) => Path.Combine(_storageRoot, id + ".risk-run.json");

    /// <summary>Run ids are the 32 lower-case hex digits that SubmitAsync gives them.</summary>
    private static void ValidateRunId(string id)
    {
        // Requires exactly 32 characters, each 0-9 or a-f. Null, upper-case hex and GUIDs with
        // dashes are all rejected.
        if (id is null || id.Length != 32 || !id.All(static c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f'))
            throw new ArgumentException("Risk run id is invalid.");
    }

    /// <summary>
    /// The summary leaves out the request and the analysis results.
    /// </summary>
    private static RiskRunSummary ToSummary(RiskRun run) => new(
        run.Id, run.Name, run.SourceKind, run.Status, run.Stage, run.CreatedAtUtc, run.StartedAtUtc,
        run.CompletedAtUtc, run.ErrorCode, run.Error, run.ErrorStatusCode);

    /// <summary>
    /// Created at submit and kept per run id. CancelAsync signals Cancellation, which is linked
    /// into the analysis, and FinishAsync sets Completion.
    /// </summary>
    private sealed class RunExecutionState
    {
        public CancellationTokenSource Cancellation { get; } = new();

        /// <summary>
        /// Continuations run asynchronously, so code awaiting Completion does not run inline inside
        /// FinishAsync on the loop's thread.
        /// </summary>
        public TaskCompletionSource<RiskRun> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
