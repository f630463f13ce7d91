/*
 * Estimates how long a backtest will take from a bar count. Each instrument request is turned into
 * a count of bars over the UTC window, using its resolution and asset class. The counts are added
 * up and converted to seconds with the model's fixed overhead and its records-per-second
 * throughput. Tick instruments add a warning to the shared list and count nothing.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>An estimate the request cannot have, with the error code the caller reports.</summary>
public sealed class BacktestEstimateValidationException(string errorCode, string message) : Exception(message)
{
    public string ErrorCode { get; } = errorCode;
}

/// <summary>
/// The estimate's arithmetic: each instrument replays one bar a period of its resolution over the
/// window (weekdays only for daily and coarser equity bars), timed at the model's throughput.
/// </summary>
public sealed partial class BacktestEstimateService
{
    public BacktestEstimateService(
        DataCoverageService dataCoverageService,
        BacktestService backtestService,
        LocalExecutionWorkerRouter localExecutionWorkerRouter,
        RemoteWorkerClientFactory remoteWorkerClientFactory)
    {
        _dataCoverageService = dataCoverageService;
        _backtestService = backtestService;
        _localExecutionWorkerRouter = localExecutionWorkerRouter;
        _remoteWorkerClientFactory = remoteWorkerClientFactory;
    }

    /// <summary>
    /// Local times are shifted to UTC. Unspecified times keep their clock value and are only
    /// relabelled as UTC.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    private static BacktestEstimateInstrument EstimateInstrument(
        BacktestInstrumentRequest instrument,
        DateTime fromUtc,
        DateTime toUtc,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With no resolution given, the instrument is estimated as daily bars.
        var resolution = Timeframe.Parse(instrument.DataResolution ?? Timeframe.Daily.ToString());
        long bars;
        if (resolution.IsTick)
        {
            // Tick streams have no fixed period to count by.
            warnings.Add($"Instrument '{instrument.Id}' replays ticks; its bars are not estimated.");
            bars = 0;
        }
        else if (!resolution.IsIntraday && string.Equals(instrument.AssetClass, nameof(AssetClass.Equity), StringComparison.OrdinalIgnoreCase))
        {
            var weekdays = 0L;
            // Counts the calendar days from the start date while the day is still before toUtc.
            // For example, Monday 00:00 to the next Monday 00:00 gives 5 weekdays.
            for (var day = fromUtc.Date; day < toUtc; day = day.AddDays(1))
                if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                    weekdays++;
            // The weekday time is divided by the bar length using integer division. At daily bars,
            // 5 weekdays give 5 bars; at a seven-day resolution they give 0.
            bars = weekdays * TimeSpan.TicksPerDay / resolution.ToTimeSpan().Ticks;
        }
        else
        {
            // Partial bars are dropped: 90 minutes at 1h gives 1. A window that runs backwards
            // gives 0 instead of a negative count.
            bars = Math.Max(0L, (toUtc - fromUtc).Ticks / resolution.ToTimeSpan().Ticks);
        }

        return new BacktestEstimateInstrument
        {
            InstrumentId = instrument.Id,
            Symbol = instrument.Symbol,
            DataResolution = resolution.ToString(),
            BarsEstimated = bars
        };
    }

    /// <summary>
    /// For example, 2 seconds of overhead plus 1,000,000 bars at 500,000 records per second gives 4
    /// seconds.
    /// </summary>
    private static double EstimateSeconds(long totalBars, BacktestEstimateModel model) =>
        model.FixedOverheadSeconds + totalBars / model.RecordsPerSecond;
}
