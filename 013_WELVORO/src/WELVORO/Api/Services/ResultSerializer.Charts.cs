using WELVORO.Algorithms;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The chart reads the bars handler makes by job id: a page of stored bars, the stored bars and
/// signal bars of a range, and the stored indicator series of an instrument with the declared
/// indicators that have none.
/// </summary>
public sealed partial class ResultSerializer
{
    /// <summary>A page of the instrument's stored bars; null when the job has no results folder.</summary>
    public Task<PersistedBarPage?> LoadBarsPageAsync(string jobId, string instrumentId, string timeframe, int offset, int count)
    {
        var folder = GetJobFolder(jobId);
        return Task.FromResult(Directory.Exists(folder) ? LoadBarPage(folder, jobId, instrumentId, timeframe, offset, count) : null);
    }

    /// <summary>The instrument's stored bars inside the range, with those a running writer holds; null without a results folder.</summary>
    public Task<IReadOnlyList<BarDto>?> LoadBarsAsync(string jobId, string instrumentId, string timeframe, DateTime? from, DateTime? to)
    {
        var folder = GetJobFolder(jobId);
        return Task.FromResult(Directory.Exists(folder) ? LoadBars(folder, jobId, instrumentId, timeframe, from, to) : null);
    }

    /// <summary>The instrument's stored signal bars (Renko bricks) inside the range; null without a results folder.</summary>
    public Task<IReadOnlyList<BarDto>?> LoadSignalBarsAsync(string jobId, string instrumentId, string timeframe, DateTime? from, DateTime? to)
    {
        var folder = GetJobFolder(jobId);
        return Task.FromResult(Directory.Exists(folder) ? ReadPersistedBars(folder, jobId, instrumentId, timeframe, from, to, "signal_bars") : null);
    }

    /// <summary>The instrument's stored indicator series of the timeframe between the two times.</summary>
    internal IReadOnlyList<ChartIndicatorSeriesDto>? LoadChartIndicators(string jobId, string instrumentId, string timeframe, DateTime from, DateTime to) =>
        LoadStoredChartIndicators(GetJobFolder(jobId), jobId, timeframe, from, to)?
            .Where(series => series.FullInstrumentIdentifier == instrumentId)
            .ToList();

    /// <summary>The instrument's stored indicator series cut to a page of bars (see BuildIndicatorSeries).</summary>
    internal IReadOnlyList<ChartIndicatorSeriesDto> LoadPageChartIndicators(string jobId, string instrumentId, string timeframe, IReadOnlyList<BarDto> bars, int offset, int count, int? totalCount) =>
        BuildIndicatorSeries(GetJobFolder(jobId), jobId, timeframe, bars, offset, count, totalCount)
            .Where(series => series.FullInstrumentIdentifier == instrumentId)
            .ToList();

    /// <summary>
    /// The instrument's series of declared indicators; a declared computed indicator without a
    /// series is unavailable, with the reason the run recorded or, without one, no stored values.
    /// </summary>
    internal ChartIndicatorBuildResult BuildChartIndicatorResult(string jobId, string instrumentId, IReadOnlyList<ChartIndicatorSeriesDto> series, IReadOnlyList<ChartIndicatorDefinition> indicators)
    {
        var declared = indicators.Where(indicator => indicator.IsComputed).Select(indicator => indicator.Id).ToHashSet(StringComparer.Ordinal);
        var available = series
            .Where(item => item.FullInstrumentIdentifier == instrumentId && declared.Contains(item.IndicatorId))
            .ToList();
        var recorded = BacktestBarArtifactWriter.LoadUnavailableIndicators(GetArtifactDatabasePath(GetJobFolder(jobId)), instrumentId)
            .Where(item => declared.Contains(item.IndicatorId))
            .ToList();
        var unavailable = declared
            .Where(id => available.All(item => item.IndicatorId != id))
            .Select(id => recorded.FirstOrDefault(item => item.IndicatorId == id)
                ?? new UnavailableChartIndicatorDto { IndicatorId = id, InstrumentId = instrumentId, Reason = ChartIndicatorSeriesBuilder.NoStoredValuesMessage })
            .ToList();
        return new ChartIndicatorBuildResult(available, unavailable);
    }
}
