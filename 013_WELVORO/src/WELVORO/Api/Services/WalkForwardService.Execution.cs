/*
 * Runs a walk-forward job window by window, in order. For each window it optimizes the in-sample
 * period, then runs the chosen parameters alone over the out-of-sample period and records both
 * results on the window. After every window the job's progress is saved and broadcast. The job's
 * final status is decided in one of three places: the summary after the loop, the cancellation
 * handler or the failure handler. Shutdown refuses new work through the background-task gate, and
 * tasks are tracked until they end. The remaining static helpers build snapshots, messages and
 * copies under the job's lock.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>The candidates a walk-forward window's in-sample optimization ranked, kept for inner validation.</summary>
public sealed record WindowResultSet(int WindowNumber, string OptimizationId, IReadOnlyList<OptimizationCandidate> Candidates);

/// <summary>
/// The walk-forward run: each window's in-sample period is optimized, the chosen parameters are
/// then run alone over its out-of-sample period, and the windows' metrics are summed up into the
/// job's result, saved and broadcast as the run goes.
/// </summary>
public sealed partial class WalkForwardService
{
    /// <summary>
    /// Null when the optimization service has no serializer; in that case the MinimumInSampleTrades
    /// filter in RunWindowAsync is skipped and the plain best candidate is used.
    /// </summary>
    private OptimizationResultSerializer? CandidateSerializer => _optimizationService.ResultSerializer;

    /// <summary>
    /// Windows run one at a time. A failing window is recorded and the loop goes on, but
    /// cancellation ends the whole run. Whatever the outcome, the job is saved and a completion
    /// notice is sent at the end.
    /// </summary>
    private async Task ExecuteJobAsync(WalkForwardJob job)
    {
        // A job without a cancellation source gets CancellationToken.None, so none of the
        // cancellation checks below can ever fire for it.
        var token = job.CancellationSource?.Token ?? CancellationToken.None;
        var request = job.Request;
        try
        {
            // The hook runs before the status becomes Running. A cancellation it raises still
            // lands in the Cancelled handler below.
            if (_beforeExecutionAsync is not null)
                await _beforeExecutionAsync(job, token).ConfigureAwait(false);
            lock (job.SyncRoot)
            {
                job.Status = WalkForwardJobStatus.Running;
                job.CurrentPhase = PreparingDataPhase;
            }
            // Saving happens before data preparation, so the stored job shows Running while the
            // data is loaded.
            await PersistJobAsync(job, false).ConfigureAwait(false);
            await PrepareDataAsync(job, token).ConfigureAwait(false);

            var processed = 0;
            foreach (var window in job.Windows)
            {
                // This only checks between windows; a cancellation during a window surfaces as an
                // exception from RunWindowAsync.
                token.ThrowIfCancellationRequested();
                lock (job.SyncRoot)
                {
                    job.CurrentWindow = window.WindowNumber;
                    job.CurrentPhase = "Optimizing";
                    window.Status = "Running";
                }
                await BroadcastWalkForwardProgressAsync(job).ConfigureAwait(false);
                try
                {
                    await RunWindowAsync(job, window, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only a cancellation carrying this job's token is rethrown to the outer
                    // handler. Any other OperationCanceledException is treated as an ordinary
                    // window failure.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Walk-forward window {WindowNumber} of job {JobId} failed", window.WindowNumber, job.Id);
                    lock (job.SyncRoot)
                    {
                        window.Status = "Failed";
                        // ??= keeps an error the window already recorded instead of replacing it
                        // with the exception's message.
                        window.Error ??= ex.Message;
                        job.FailedWindows++;
                    }
                }

                // Failed windows count as processed too, so progress still reaches 100 even when
                // some windows fail. For example, 3 of 4 windows gives 75. Math.Max avoids
                // dividing by zero when TotalWindows is 0.
                processed++;
                lock (job.SyncRoot)
                    job.ProgressPercent = processed * 100d / Math.Max(1, job.TotalWindows);
                await NotifyWindowCompleteAsync(job, window).ConfigureAwait(false);
                await PersistJobAsync(job, false).ConfigureAwait(false);
                await BroadcastWalkForwardProgressAsync(job).ConfigureAwait(false);
            }

            lock (job.SyncRoot)
            {
                // The summary is worked out again from all windows, failed ones included, under
                // the same lock that guards their fields.
                var summary = SummarizeWindows(job.Windows);
                job.AverageOutOfSampleMetric = summary.AverageOutOfSampleMetric;
                job.RobustnessScore = summary.RobustnessScore;
                job.CurrentPhase = "Completed";
                job.CompletedAt = DateTime.UtcNow;
                // The job fails only when no window completed. With 2 completed and 1 failed, the
                // status is Completed and FailedWindows is 1.
                if (job.CompletedWindows == 0)
                    job.Error ??= "No walk-forward window completed.";
                job.Status = job.CompletedWindows > 0 ? WalkForwardJobStatus.Completed : WalkForwardJobStatus.Failed;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only reached through a cancellation of this job's token, whether it comes from the
            // hook, data preparation or a window.
            lock (job.SyncRoot)
            {
                ApplyWindowStatus(job.Windows, "Cancelled", "The walk-forward run was cancelled.");
                job.CompletedAt = DateTime.UtcNow;
                job.Status = WalkForwardJobStatus.Cancelled;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Walk-forward job {JobId} failed", job.Id);
            lock (job.SyncRoot)
            {
                // Plain assignment, unlike the ??= used elsewhere, so the job-level exception
                // message replaces any earlier error.
                job.Error = ex.Message;
                ApplyWindowStatus(job.Windows, "Failed", ex.Message);
                job.CompletedAt = DateTime.UtcNow;
                job.Status = WalkForwardJobStatus.Failed;
            }
        }

        // Runs after success, cancellation and failure alike, so the stored job and the completion
        // notice always carry the final status.
        await PersistJobAsync(job, false).ConfigureAwait(false);
        await NotifyJobCompleteAsync(job).ConfigureAwait(false);
    }

    /// <summary>
    /// One window: the in-sample optimization picks the parameters (the best candidate, or the best
    /// with enough trades when MinimumInSampleTrades is set), and a run of those parameters alone
    /// over the out-of-sample period gives the window's validation metric.
    /// </summary>
    private async Task RunWindowAsync(WalkForwardJob job, WalkForwardWindow window, CancellationToken token)
    {
        var request = job.Request;
        // For job "abc" and window 3 the prefix is "abc-w3", giving the ids "abc-w3-is" and
        // "abc-w3-oos". The invariant culture keeps the number in plain digits.
        var prefix = job.Id + "-w" + window.WindowNumber.ToString(CultureInfo.InvariantCulture);
        // Each window gets its own copies of the parameter ranges, DiscreteValues lists included,
        // rather than the request's objects.
        var inSample = await _optimizationService.RunOptimizationAsync(
            BuildOptimizationRequest(request, window.InSampleStart, window.InSampleEnd, request.Parameters.Select(CloneParameterRange).ToList()),
            prefix + "-is",
            token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // Throwing here makes ExecuteJobAsync mark this window Failed and go on to the next one.
        if (inSample.Status != OptimizationJobStatus.Completed || inSample.BestParameters is null)
            throw new InvalidOperationException(inSample.Error ?? "The in-sample optimization found no successful candidate.");

        var parameters = inSample.BestParameters;
        var inSampleBacktestId = inSample.BestBacktestId;
        var inSampleMetric = inSample.BestMetricValue;
        // Filtering needs both a minimum trade count and a serializer. Otherwise the
        // optimization's own best candidate, backtest id and metric stand.
        if (request.MinimumInSampleTrades is { } minimumTrades && CandidateSerializer is { } candidates)
        {
            // Only one candidate is requested, and the first element is taken as the choice.
            var chosen = (await LoadTradeFilteredCandidatesAsync(candidates, inSample.Id, 1, minimumTrades, null, job.SyncRoot).ConfigureAwait(false))[0];
            parameters = chosen.Parameters;
            inSampleBacktestId = chosen.BacktestId;
            inSampleMetric = chosen.TargetMetricValue;
        }

        lock (job.SyncRoot)
            job.CurrentPhase = "Validating";
        // Keys match case-insensitively. An optimized parameter overwrites a fixed one of the same
        // name, such as "Period" over "period".
        var fixedParameters = new Dictionary<string, object>(request.FixedParameters, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in parameters)
            fixedParameters[pair.Key] = pair.Value;
        // With no ranges and brute force, the validation has nothing to vary, so its best result
        // is the run of these fixed values.
        var validationRequest = BuildOptimizationRequest(request, window.OutOfSampleStart, window.OutOfSampleEnd, []) with
        {
            FixedParameters = fixedParameters,
            Strategy = OptimizationStrategy.BruteForce,
            GridSearchConfig = null,
            GeneticConfig = null,
        };
        var validation = await _optimizationService.RunOptimizationAsync(validationRequest, prefix + "-oos", token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // A completed validation without a metric is treated as a failure, the same as a failed
        // run.
        if (validation.Status != OptimizationJobStatus.Completed || validation.BestMetricValue is not { } outOfSampleMetric)
            throw new InvalidOperationException(validation.Error ?? "The out-of-sample validation run did not succeed.");

        var inSampleSummary = await LoadBacktestSummaryAsync(inSampleBacktestId ?? string.Empty).ConfigureAwait(false);
        var validationSummary = await LoadBacktestSummaryAsync(validation.BestBacktestId ?? string.Empty).ConfigureAwait(false);
        lock (job.SyncRoot)
        {
            window.OptimizationId = inSample.Id;
            window.OptimizedParameters = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
            window.InSampleBacktestId = inSampleBacktestId;
            // A missing in-sample metric is stored as 0, while the degradation just below becomes
            // null.
            window.InSampleMetric = inSampleMetric ?? 0d;
            window.ValidationBacktestId = validation.BestBacktestId;
            // In the degradation below, in-sample 2.0 and out-of-sample 1.5 give (2.0 − 1.5) / 2.0
            // × 100 = 25. In-sample −2 and out-of-sample −3 give (−2 + 3) / 2 × 100 = 50; Math.Abs
            // keeps a worse result positive.
            window.OutOfSampleMetric = outOfSampleMetric;
            // How much of the in-sample metric the out-of-sample run lost, in percent of it.
            window.BacktestDegradationPct = inSampleMetric is { } metric && metric != 0d
                ? (metric - outOfSampleMetric) / Math.Abs(metric) * 100d
                : null;
            window.InSampleSummary = inSampleSummary;
            window.ValidationSummary = validationSummary;
            window.Status = "Completed";
            // This count rises only here, after every step of the window has succeeded.
            job.CompletedWindows++;
        }
    }

    private WalkForwardRequest NormalizeRequest(WalkForwardRequest request) => _optimizationService.NormalizeWalkForwardRequest(request);

    /// <summary>Refuses new work once shutdown has begun; the scope itself holds nothing.</summary>
    private IDisposable EnterBackgroundOperation()
    {
        // Once _drainStarted is set, every later call is refused with ObjectDisposedException. The
        // check is made under the same gate the task tracking uses.
        lock (_backgroundTasksGate)
        {
            if (_drainStarted is not null)
                throw new ObjectDisposedException(nameof(WalkForwardService));
        }
        return new BackgroundOperation();
    }

    /// <summary>Called under _backgroundTasksGate; the task leaves the set when it ends, and a fault is kept for shutdown.</summary>
    private void TrackBackgroundTask(Task task)
    {
        _backgroundTasks.Add(task);
        // The continuation runs on the default scheduler however the task ends, and it takes the
        // gate itself because it runs later. A cancelled task has no Exception, so only faults are
        // kept.
        _ = task.ContinueWith(finished =>
        {
            lock (_backgroundTasksGate)
            {
                _backgroundTasks.Remove(finished);
                if (finished.Exception is { } failure)
                    _backgroundStartupFailures.AddRange(failure.Flatten().InnerExceptions);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Builds a snapshot under the job's lock. A status or start time passed in overrides the job's
    /// own; otherwise the start time falls back from StartedAt to CreatedAt. Lists are copied with
    /// ToList and windows pass through CloneWindow.
    /// </summary>
    internal WalkForwardResultResponse CreateResultResponse(WalkForwardJob job, WalkForwardJobStatus? status, DateTime? startedAt)
    {
        lock (job.SyncRoot)
        {
            var summary = SummarizeWindows(job.Windows);
            var request = job.Request;
            return new WalkForwardResultResponse
            {
                Id = job.Id,
                Status = (status ?? job.Status).ToString(),
                Request = request,
                StartedAt = startedAt ?? job.StartedAt ?? job.CreatedAt,
                CompletedAt = job.CompletedAt,
                Error = job.Error,
                Algorithm = request.Algorithm,
                Instruments = request.Instruments.ToList(),
                PrimaryInstrumentId = request.PrimaryInstrumentId,
                ExecutionAccounts = request.ExecutionAccounts.ToList(),
                MarginSchedules = request.MarginSchedules.ToList(),
                PortfolioReportingCurrency = request.PortfolioReportingCurrency,
                CurrencyConversionRoutes = request.CurrencyConversionRoutes.ToList(),
                PurgeGapDays = request.PurgeGapDays,
                InnerValidation = request.InnerValidation,
                MinimumInSampleTrades = request.MinimumInSampleTrades,
                AnalysisStartDate = request.StartDate,
                AnalysisEndDate = request.EndDate,
                Mode = request.Mode.ToString(),
                TargetMetric = request.TargetMetric,
                OptimizationStrategy = request.OptimizationStrategy,
                TotalWindows = job.TotalWindows,
                CompletedWindows = job.CompletedWindows,
                FailedWindows = job.FailedWindows,
                Windows = job.Windows.Select(CloneWindow).ToList(),
                Warnings = job.Warnings.ToList(),
                AverageInSampleMetric = summary.AverageInSampleMetric,
                AverageOutOfSampleMetric = summary.AverageOutOfSampleMetric,
                RobustnessScore = summary.RobustnessScore,
                WorstOutOfSampleMetric = summary.WorstOutOfSampleMetric,
                BestOutOfSampleMetric = summary.BestOutOfSampleMetric,
                MetricDegradationPercent = summary.MetricDegradationPercent,
                StitchedOutOfSampleReturnPct = WalkForwardBacktestSummaries.StitchedOutOfSampleReturnPct(job.Windows),
                BatchId = job.BatchId,
                BatchName = job.BatchName,
            };
        }
    }

    private static WalkForwardWindow SnapshotWindow(WalkForwardWindow window) => CloneWindow(window);

    private static ParameterRange CloneParameterRange(ParameterRange range) => new()
    {
        Name = range.Name,
        ParameterType = range.ParameterType,
        Min = range.Min,
        Max = range.Max,
        Step = range.Step,
        DiscreteValues = range.DiscreteValues?.ToList(),
    };

    /// <summary>
    /// Wording for when the window settings and NumberOfWindows disagree, such as 5 windows
    /// produced against 6 requested.
    /// </summary>
    private static string CountMismatchMessage(int actual, int requested) =>
        $"The window settings produce {actual} windows, but NumberOfWindows is {requested}.";

    /// <summary>
    /// Any time on a day maps to the last tick of that day, one tick before the next midnight, so
    /// an end date includes the whole day.
    /// </summary>
    private static DateTime EndOfDay(DateTime day) => day.Date.AddDays(1).AddTicks(-1);

    /// <summary>
    /// Compares against the enum member names exactly, so a lower-case "completed" is not terminal.
    /// </summary>
    private static bool IsTerminalStatus(string? status) =>
        status is nameof(WalkForwardJobStatus.Completed) or nameof(WalkForwardJobStatus.Failed) or nameof(WalkForwardJobStatus.Cancelled);

    /// <summary>
    /// An exact, case-sensitive id match wins. A null or unmatched id falls back to the first
    /// instrument, and an empty list gives null.
    /// </summary>
    private static BacktestInstrumentRequest? ResolvePrimaryInstrument(IReadOnlyList<BacktestInstrumentRequest> instruments, string? primaryInstrumentId) =>
        instruments.FirstOrDefault(instrument => string.Equals(instrument.Id, primaryInstrumentId, StringComparison.Ordinal))
        ?? instruments.FirstOrDefault();

    /// <summary>
    /// Nested AggregateExceptions are flattened, so only their inner exceptions are collected.
    /// </summary>
    private static void AddFailure(List<Exception> failures, Exception exception)
    {
        if (exception is AggregateException aggregate)
            failures.AddRange(aggregate.Flatten().InnerExceptions);
        else
            failures.Add(exception);
    }

    private static string FormatTradeRuleShortfall(int found, int minimumTrades, int requested) =>
        $"Only {found} of the {requested} requested candidates made at least {minimumTrades} in-sample trades.";

    /// <summary>
    /// With a minimum of 10 and a best of 4, this reads "…at least 10 trades; the most any made was
    /// 4." With no count known, it ends after "trades".
    /// </summary>
    private static string FormatNoEligibleCandidates(int minimumTrades, int? mostTrades) =>
        $"No in-sample candidate made at least {minimumTrades} trades" + (mostTrades is { } most ? $"; the most any made was {most}." : ".");

    /// <summary>A stored result that is missing, unreadable or malformed is skipped rather than failing the run.</summary>
    private static bool IsRecoverableLoadFailure(Exception exception) =>
        exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException;

    private sealed class BackgroundOperation : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
