/*
 * Estimates how long a backtest request would run without running it. Estimate normalizes and
 * routes the request, checks that a named remote worker exists and is enabled, and widens the date
 * range for warmup days and the exclusive end. It then sums the per-instrument bar estimates from
 * EstimateInstrument. ComputeEstimateModel turns profiling data from past jobs into a
 * bars-per-second rate, and EstimateSeconds combines that rate with the bar total. Request and
 * worker problems surface as BacktestEstimateValidationException carrying ErrorInvalidRequest or
 * ErrorWorkerUnavailable.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class BacktestEstimateService
{
    /// <summary>
    /// This is the fallback rate used when no past job qualifies as a sample. The fixed overhead is
    /// reported with every model, measured or not.
    /// </summary>
    public const double DefaultRecordsPerSecond = 200_000d;
    public const double FixedOverheadSeconds = 2d;
    /// <summary>
    /// At most the 20 newest qualifying jobs feed the median, and each must have processed at least
    /// 10,000 bars.
    /// </summary>
    public const int MeasuredSampleLimit = 20;
    public const int MinimumMeasuredBars = 10_000;
    public const string ErrorInvalidRequest = "backtest_estimate_invalid_request";
    public const string ErrorWorkerUnavailable = "backtest_estimate_worker_unavailable";
    /// <summary>
    /// Every response carries this note with Cached set to false.
    /// </summary>
    internal const string SingleRunCacheNote =
        "Single backtests read their .ammbin files on every run; the in-memory bar cache exists only inside a running optimization.";

    private readonly DataCoverageService _dataCoverageService;
    private readonly BacktestService _backtestService;
    private readonly LocalExecutionWorkerRouter _localExecutionWorkerRouter;
    private readonly RemoteWorkerClientFactory _remoteWorkerClientFactory;

    public BacktestEstimateResponse Estimate(BacktestRequest request, CancellationToken cancellationToken = default)
    {
        BacktestRequest normalized;
        try
        {
            // Any failure during normalization or routing, except OutOfMemoryException, becomes an
            // invalid-request error carrying the original exception message.
            normalized = _localExecutionWorkerRouter.Route(_backtestService.NormalizeRequest(request));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new BacktestEstimateValidationException(ErrorInvalidRequest, ex.Message);
        }

        // A blank RunOn means local execution. Any other trimmed name must resolve to an enabled
        // worker configuration, otherwise the worker-unavailable error is thrown.
        var runsOn = string.IsNullOrWhiteSpace(normalized.RunOn)
            ? LocalExecutionWorkerRouter.LocalFrameworkName
            : normalized.RunOn.Trim();
        if (runsOn != LocalExecutionWorkerRouter.LocalFrameworkName)
        {
            var configuration = _remoteWorkerClientFactory.GetWorkerConfig(runsOn);
            if (configuration is null || !configuration.Enabled)
            {
                throw new BacktestEstimateValidationException(
                    ErrorWorkerUnavailable,
                    $"Remote Compute '{runsOn}' does not match a configured worker name or id.");
            }
        }

        // Warmup days are replayed too, so the estimate starts before the
        // requested start date.
        var earliestReplayDate = NormalizeUtc(normalized.StartDate).AddDays(
            -Math.Max(0, normalized.WarmupDays));

        // The worker treats the end as exclusive: a date-only end is extended
        // by one day, any other end by one millisecond.
        var endDate = NormalizeUtc(normalized.EndDate);
        // For example, an end at day D 00:00 becomes D+1 00:00, so all of day D is covered. An end
        // at D 15:30 becomes D 15:30:00.001.
        var pipelineEndDate = endDate.TimeOfDay == TimeSpan.Zero
            ? endDate.AddDays(1)
            : endDate.AddMilliseconds(1);
        // The same warnings list is passed into each EstimateInstrument call and returned as
        // Warnings. ToList runs every call before the totals and the response are built.
        var warnings = new List<string>();
        var estimateInstruments = normalized.Instruments
            .Select(instrument => EstimateInstrument(
                instrument,
                earliestReplayDate,
                pipelineEndDate,
                warnings,
                cancellationToken))
            .ToList();
        var totalBars = estimateInstruments.Sum(instrument => instrument.BarsEstimated);
        // The model is recomputed on every call from all jobs that BacktestService holds.
        var model = ComputeEstimateModel(_backtestService.GetAllJobs());
        return new BacktestEstimateResponse
        {
            Instruments = estimateInstruments,
            TotalBarsEstimated = totalBars,
            RunsOn = runsOn,
            EstimatedSeconds = EstimateSeconds(totalBars, model),
            Model = model,
            Cached = false,
            CacheNote = SingleRunCacheNote,
            Warnings = warnings,
        };
    }


    /// <summary>
    /// Each sample is BarCount times 1e9 divided by the tick-loop nanoseconds, which gives bars per
    /// second. For example, 50,000 bars over 250,000,000 ns gives 200,000. Jobs are sorted newest
    /// first by CompletedAt, falling back to CreatedAt, then trimmed and re-sorted ascending for
    /// the median.
    /// </summary>
    internal static BacktestEstimateModel ComputeEstimateModel(IEnumerable<BacktestJob> jobs)
    {
        // Median throughput of the most recent completed runs that carry
        // usable profiling; the minimum bar count keeps tiny runs out.
        var completedRuns = jobs
            .Where(job => job.Status == BacktestJobStatus.Completed
                && job.Profiling is not null
                && job.Profiling.WorkerTickLoopInUtcStorageNanoseconds > 0
                && job.Profiling.BarCount >= MinimumMeasuredBars)
            .OrderByDescending(job => job.CompletedAt ?? job.CreatedAt)
            .Take(MeasuredSampleLimit)
            .Select(job => job.Profiling!.BarCount * 1_000_000_000d
                / job.Profiling.WorkerTickLoopInUtcStorageNanoseconds)
            .OrderBy(value => value)
            .ToList();
        // With no qualifying job, the model reports source "not-bench", the default rate and
        // SampleCount 0.
        if (completedRuns.Count == 0)
        {
            return new BacktestEstimateModel
            {
                Source = "not-bench",
                RecordsPerSecond = DefaultRecordsPerSecond,
                FixedOverheadSeconds = FixedOverheadSeconds,
                SampleCount = 0,
            };
        }

        // With rates 100k, 150k, 300k and 400k, the count is 4 and middle is 2, so the median is
        // (150k + 300k) / 2 = 225k. With three rates, index 1 is taken. The result is rounded to a
        // whole number.
        var middle = completedRuns.Count / 2;
        var median = completedRuns.Count % 2 == 1
            ? completedRuns[middle]
            : (completedRuns[middle - 1] + completedRuns[middle]) / 2d;
        return new BacktestEstimateModel
        {
            Source = "measured",
            RecordsPerSecond = Math.Round(median, 0),
            FixedOverheadSeconds = FixedOverheadSeconds,
            SampleCount = completedRuns.Count,
        };
    }

}
