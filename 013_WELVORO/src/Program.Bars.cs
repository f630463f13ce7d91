using App.Conversion;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
using Microsoft.AspNetCore.Http;

/// <summary>
/// The bars handler's helpers (Program.cs): the page and its response, the range filter, the
/// chart-settings match, the signal alignment, and the indicator series of a page, stored,
/// resampled (BuildChartIndicators) or computed from the run's own bars.
/// </summary>
public partial class Program
{
    /// <summary>A page the store cut already: the page's bars, the series' total and the page's indicators.</summary>
    private static IResult BuildPagedBarsResponse(
        int totalCount, IReadOnlyList<BarDto> page, ChartIndicatorBuildResult indicators, int offset, int limit, ChartIndicatorDeclarations declarations) =>
        Results.Ok(new BacktestBarsResponse
        {
            Bars = page.ToList(),
            TotalCount = totalCount,
            Skip = offset,
            Take = limit,
            ChartIndicators = indicators.Series,
            UnavailableChartIndicators = indicators.Unavailable,
            Indicators = declarations.Info.ToList(),
        });

    /// <summary>The page of the whole series, with the indicator points that fall inside the page's time span.</summary>
    private static IResult BuildBarsResponse(
        List<BarDto> bars, ChartIndicatorBuildResult indicators, int offset, int limit, ChartIndicatorDeclarations declarations)
    {
        List<BarDto> page = bars.Skip(offset).Take(limit).ToList();
        List<ChartIndicatorSeriesDto> series = page.Count == 0
            ? []
            : indicators.Series.Select(item => item with
            {
                Points = (item.Points ?? []).Where(point => point.Timestamp >= page[0].Timestamp && point.Timestamp <= page[^1].Timestamp).ToList(),
            }).ToList();
        return BuildPagedBarsResponse(bars.Count, page, indicators with { Series = series }, offset, limit, declarations);
    }

    /// <summary>The bars inside the range; either bound may be open, both are inclusive.</summary>
    private static List<BarDto> FilterBarsByRange(List<BarDto> bars, DateTime? fromTime, DateTime? toTime) =>
        bars.Where(bar => (!fromTime.HasValue || bar.Timestamp >= fromTime.Value) && (!toTime.HasValue || bar.Timestamp <= toTime.Value)).ToList();

    /// <summary>
    /// Whether stored signal bars fit the asked chart: the same chart type, and for Renko the same
    /// brick. Nothing stored never matches.
    /// </summary>
    private static bool ChartSettingsMatch(PriceChartSettings requested, PriceChartSettings? stored) =>
        stored is { } settings && settings.ChartType == requested.ChartType
            && (!requested.IsRenko || settings.RenkoBrickSize == requested.RenkoBrickSize);

    /// <summary>The latest market close, which the last Renko brick is drawn up to; none without bars.</summary>
    private static decimal? ResolveSignalAlignment(IReadOnlyList<Bar> executionBars) =>
        executionBars.Count == 0 ? null : executionBars.MaxBy(bar => bar.Timestamp)!.Close;

    /// <summary>The cTrader trading schedule of the instrument's data account; none for other feeds or without one.</summary>
    internal static IChartSessionCalendar? ResolveTradingSchedule(CTraderScheduleStore scheduleStore, BacktestInstrumentRequest instrument)
    {
        string? account = BacktestDataPaths.ResolveHistoricalDataPath(instrument.DataFeedId, instrument.DataFeedAccountId);
        return account is null || string.IsNullOrWhiteSpace(instrument.Symbol)
            ? null
            : scheduleStore.TryGetSessionCalendar(account, Symbol.Parse(instrument.Symbol).Ticker.ToUpperInvariant());
    }

    /// <summary>Every declared computed indicator unavailable: its stored values belong to the chart type the run used.</summary>
    private static ChartIndicatorBuildResult UnavailableChartIndicators(ChartIndicatorDeclarations declarations, string instrumentId) =>
        new([], declarations.Indicators.Where(indicator => indicator.IsComputed)
            .Select(indicator => new UnavailableChartIndicatorDto
            {
                IndicatorId = indicator.Id,
                InstrumentId = instrumentId,
                Reason = ChartIndicatorSeriesBuilder.ChartTypeMismatchMessage,
            }).ToList());

    /// <summary>Every declared computed indicator unavailable for the failure that stopped its read.</summary>
    private static ChartIndicatorBuildResult FailedChartIndicators(ChartIndicatorDeclarations declarations, string instrumentId, Exception failure) =>
        new([], declarations.Indicators.Where(indicator => indicator.IsComputed)
            .Select(indicator => new UnavailableChartIndicatorDto
            {
                IndicatorId = indicator.Id,
                InstrumentId = instrumentId,
                Reason = ChartIndicatorSeriesBuilder.DescribeFailure(failure),
            }).ToList());

    /// <summary>
    /// The stored indicator series of the page (the store cuts a page of a whole series itself);
    /// a read that fails leaves the indicators unavailable, not the bars.
    /// </summary>
    private static ChartIndicatorBuildResult TryBuildPersistedChartIndicators(
        ResultSerializer serializer, string jobId, BacktestInstrumentRequest instrument, IReadOnlyList<BarDto> bars,
        int offset, int limit, ChartIndicatorDeclarations declarations, int? totalCount)
    {
        try
        {
            var series = serializer.LoadPageChartIndicators(jobId, instrument.Id, instrument.DataResolution!, bars, offset, limit, totalCount);
            return serializer.BuildChartIndicatorResult(jobId, instrument.Id, series, declarations.Indicators);
        }
        catch (Exception exception) when (ChartIndicatorSeriesBuilder.IsRecoverable(exception))
        {
            return FailedChartIndicators(declarations, instrument.Id, exception);
        }
    }

    /// <summary>The stored series resampled to the shown timeframe (BuildChartIndicators); a failed read leaves them unavailable.</summary>
    private static ChartIndicatorBuildResult TryBuildResampledChartIndicators(
        ResultSerializer serializer, string jobId, BacktestInstrumentRequest instrument, IReadOnlyList<BarDto> bars,
        int offset, int limit, ChartIndicatorDeclarations declarations, DateTime sourceCutoffUtc, DateTime? requestCutoffUtc)
    {
        try
        {
            return BuildChartIndicators(serializer, jobId, instrument, bars, offset, limit, declarations, sourceCutoffUtc, requestCutoffUtc);
        }
        catch (Exception exception) when (ChartIndicatorSeriesBuilder.IsRecoverable(exception))
        {
            return FailedChartIndicators(declarations, instrument.Id, exception);
        }
    }

    /// <summary>The declared indicators computed by their plug-ins over the run's own bars, for the shown bars.</summary>
    private static ChartIndicatorBuildResult BuildLiveChartIndicators(
        PluginAlgorithmLoader pluginLoader, ChartIndicatorDeclarations declarations, IChartSessionCalendar? schedule,
        string instrumentId, List<Bar> executionBars, List<BarDto> displayBars)
    {
        var built = ChartIndicatorSeriesBuilder.BuildAvailable(declarations.Indicators, executionBars, displayBars, schedule, pluginLoader);
        return new ChartIndicatorBuildResult(
            built.Series.Select(series => series with { FullInstrumentIdentifier = instrumentId }).ToList(),
            built.Unavailable.Select(item => new UnavailableChartIndicatorDto { IndicatorId = item.IndicatorId, InstrumentId = instrumentId, Reason = item.Reason }).ToList());
    }

    /// <summary>
    /// Each series' points (and extra values) moved onto the bars they fall in, by
    /// IndicatorPointAligner: per window (bar time, start, end) the last point inside it that is
    /// not after the cutoff.
    /// </summary>
    private static IReadOnlyList<ChartIndicatorSeriesDto> AlignIndicatorPoints(
        IReadOnlyList<ChartIndicatorSeriesDto> series, IReadOnlyList<(DateTime BarTime, DateTime Start, DateTime End)> windows, DateTime cutoffUtc)
    {
        var aligner = new IndicatorPointAligner { Ranges = windows, EndTime = cutoffUtc };
        aligner.SeriesSelector = pair => aligner.AlignPoints(pair.Value ?? []);
        return series.Select(item => item with
        {
            Points = aligner.AlignPoints(item.Points ?? []),
            Timestamps = (item.Timestamps ?? []).ToDictionary(pair => pair.Key, aligner.SeriesSelector),
        }).ToList();
    }
}
