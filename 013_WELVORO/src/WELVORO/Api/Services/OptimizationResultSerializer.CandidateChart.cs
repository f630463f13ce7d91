using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// What a candidate chart's indicators are computed with: the stored run's request, the pages of
/// its bars at the chart's timeframe, the algorithms and plug-ins, and the instrument's session
/// calendar (none where the schedule store has none).
/// </summary>
public sealed record CandidateChartIndicatorSource(
    BacktestRequest Request, Func<bool, int, int, Task<BarPage>> LoadPage, AlgorithmFactory Factory, PluginAlgorithmLoader PluginLoader, IChartSessionCalendar? Calendar);

public partial class OptimizationResultSerializer
{
    /// <summary>
    /// The page's bars at the timeline's resolution, drawn as the chart type (a Renko chart needs
    /// its brick), with their total and place. Given an indicator source and the cache, the run's
    /// declared indicators come with them, cut to the page's time span; without, none.
    /// </summary>
    public BacktestBarsResponse BuildCandidateChart(CandidateTimelineBacktest backtest, WelvoroChartTimeline timeline, PriceChartType chartType,
        decimal? renkoBrickSize, CandidateChartIndicatorSource? candidateChartService = null, string? instrumentId = null,
        PersistedChartIndicatorCache? indicatorCache = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var settings = PriceChartProjector.ApplyOverrides(PriceChartSettings.Candlestick, chartType.ToString(), renkoBrickSize);
        var bars = PriceChartProjector.Project(PriceChartProjector.RestoreStoredBars(backtest.Bars, timeline.Resolution), settings);
        var indicators = candidateChartService is null || indicatorCache is null || bars.Count == 0
            ? new ChartIndicatorLoadResult(ChartIndicatorDeclarations.Empty, ChartIndicatorBuildResult.Empty)
            : LoadCandidateIndicators(candidateChartService, indicatorCache, settings, cancellationToken);
        List<ChartIndicatorPointDto> InPage(List<ChartIndicatorPointDto>? points) =>
            (points ?? []).Where(point => point.Timestamp >= bars[0].Timestamp && point.Timestamp <= bars[^1].Timestamp).ToList();
        return new BacktestBarsResponse
        {
            Bars = bars,
            TotalCount = backtest.TotalCount,
            Skip = backtest.Skip,
            Take = backtest.Take,
            ChartIndicators = indicators.Indicators.Series.Select(series => series with
            {
                FullInstrumentIdentifier = instrumentId ?? series.FullInstrumentIdentifier,
                Points = InPage(series.Points),
                Timestamps = (series.Timestamps ?? []).ToDictionary(pair => pair.Key, pair => InPage(pair.Value)),
            }).ToList(),
            UnavailableChartIndicators = indicators.Indicators.Unavailable,
            Indicators = indicators.Declarations.Info.ToList(),
        };
    }

    /// <summary>The run's indicators over all its bars at the chart's timeframe, through the cache under the first page's identity.</summary>
    private static ChartIndicatorLoadResult LoadCandidateIndicators(CandidateChartIndicatorSource source, PersistedChartIndicatorCache cache,
        PriceChartSettings settings, CancellationToken cancellationToken)
    {
        var first = source.LoadPage(false, 0, 10_000).GetAwaiter().GetResult();
        return cache.GetOrLoadIndicators(source.Request, first.Identity, settings, false, false, first.TotalCount, first.Bars,
            source.LoadPage, source.Factory, source.PluginLoader, source.Calendar!, cancellationToken).GetAwaiter().GetResult();
    }
}
