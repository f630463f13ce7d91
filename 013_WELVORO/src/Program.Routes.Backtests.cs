using WELVORO.Api.Services;

public partial class Program
{
    // Beside /api/backtests/{backtestId}/trade-markers, which Program.11 maps with the plug-in upload.
    static partial void MapBacktestHandlers(WebApplication app)
    {
        MapPluginLoadEndpoint(app);
        MapBacktestTradeMarkersEndpoint(app);
        app.MapGet("/api/backtests/{jobId}/bars", (string jobId, DateTime? fromTime, DateTime? toTime, string? instrumentId,
                string? timeframe, string? dataSource, decimal? priceOverride, int? skip, int? take,
                JobHistoryCatalogService jobHistoryCatalog, BacktestService backtestService, ResultSerializer resultSerializer,
                AlgorithmFactory algorithmFactory, PluginAlgorithmLoader pluginLoader, CTraderScheduleStore scheduleStore,
                LocalExecutionWorkerRouter workerRouter, RemoteJobTracker remoteJobTracker, RemoteWorkerClientFactory workerClientFactory) =>
            HandleGetBarsAsync(jobId, fromTime, toTime, instrumentId, timeframe, dataSource, priceOverride, skip, take,
                jobHistoryCatalog, backtestService, resultSerializer, algorithmFactory, pluginLoader, scheduleStore,
                workerRouter, remoteJobTracker, workerClientFactory));
        app.MapGet("/api/backtests/{jobId}/broker-history", GetBacktestBrokerHistoryAsync);
        app.MapGet("/api/backtests/{jobId}/artifact", DownloadBacktestArtifactAsync);
    }
}
