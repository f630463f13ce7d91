using Microsoft.AspNetCore.Http;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>An optimization candidate's chart (GetOptimizationChartAsync).</summary>
public static class OptimizationDetailEndpoints
{
    /// <summary>
    /// The candidate backtest's stored bars as a chart page: access is checked on the optimization
    /// first, a backtest that is not stored answers 404, and a bad instrument, resolution, chart
    /// type, brick or page answers 400. Skip 0 starts at the first bar; take 0 takes the default
    /// page. The instrument defaults to the run's primary one; the run's declared indicators come
    /// through the cache when one is given.
    /// </summary>
    public static async Task<IResult> LoadCandidateBacktestTimeline(string optimizationId, string backtestId, int skip, int take, string? chartType,
        decimal? renkoBrickSize, string? resolution, string? instrumentId, OptimizationResultSerializer serializer, AlgorithmFactory algorithmFactory,
        PluginAlgorithmLoader pluginLoader, CTraderScheduleStore scheduleStore, JobHistoryCatalogService catalog, CancellationToken cancellationToken,
        PersistedChartIndicatorCache? indicatorCache = null)
    {
        var access = await catalog.CheckOptimizationArtifactAccessAsync(optimizationId);
        if (!access.Allowed)
            return global::Program.ToArtifactAccessResult(access.Error);
        var backtest = await serializer.LoadOptimizationBacktestAsync(optimizationId, backtestId);
        if (backtest is null)
            return Results.NotFound(new ErrorResponse { Error = Localization.Messages.dI() + backtestId + Localization.Messages.eEO() + optimizationId });
        try
        {
            var timeline = WelvoroChartTimeframeProjection.ResolveForInstrument(
                resolution,
                new WelvoroChartTimeline(backtest.Instruments.Select(item => new WelvoroChartTimelineInstrument(item.Id, item.Id, item.Symbol, item.DataResolution!)).ToList(), null),
                string.IsNullOrWhiteSpace(instrumentId) ? backtest.PrimaryInstrumentId : instrumentId,
                "Resolution");
            var instrument = backtest.Instruments.First(item => item.Id == timeline.Instruments[0].InstrumentId);
            var count = PortfolioOptimizationChartProjection.CountAfterChartTimeframeProjection(backtest);
            var page = PortfolioOptimizationChartProjection.Project(backtest, count, count, skip, take > 0 ? take : null, true);
            var reader = new CandidateBarArtifactReader(serializer);
            var source = backtest.RunManifest is null ? null : new CandidateChartIndicatorSource(
                backtest.RunManifest.Request,
                async (refresh, offset, pageSize) => await reader.LoadBatchAsync(optimizationId, backtestId, refresh, instrument.Id, timeline.Resolution, offset, pageSize, backtest.RunManifest)
                    is { } batch ? new BarPage(batch.TotalCount, batch.Bars, batch.ArtifactIdentity, batch.SourceEndUtcTicks) : null!,
                algorithmFactory,
                pluginLoader,
                global::Program.ResolveTradingSchedule(scheduleStore, instrument));
            return ApiCacheHeaders.Ok(serializer.BuildCandidateChart(page, timeline, OptimizationChartType.Parse(chartType), renkoBrickSize,
                candidateChartService: source, instrumentId: instrument.Id, indicatorCache: indicatorCache, cancellationToken: cancellationToken), cancellationToken);
        }
        catch (Exception ex) when (ex is ArgumentException or BarRestoreException)
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }
}
