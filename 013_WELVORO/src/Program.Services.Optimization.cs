using WELVORO.Api.Services;
using WELVORO.Core.Configuration;

public partial class Program
{
    /// <summary>
    /// The optimization and walk-forward services: the optimization and walk-forward
    /// results, one folder per job under the data folder's optimization and walkforward folders,
    /// the walk-forward leases under locks/walkforward; the optimization service, whose candidates
    /// run as backtests through the engine with the backtest services' settings; the exports of
    /// a stored run (candidates and parameter sensitivity as CSV).
    /// </summary>
    static partial void AddOptimizationServices(IServiceCollection services, WelvoroConfiguration configuration)
    {
        services.AddSingleton(sp => new WalkForwardResultSerializer(configuration.DataFolder!,
            sp.GetRequiredService<ILogger<WalkForwardResultSerializer>>()));
        services.AddSingleton(sp => new OptimizationResultSerializer(configuration.DataFolder!,
            sp.GetRequiredService<ILogger<OptimizationResultSerializer>>()));
        services.AddSingleton(sp => new OptimizationService(
            configuration.DataFolder!,
            sp.GetRequiredService<ILogger<OptimizationService>>(),
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<AlgorithmFactory>(),
            sp.GetRequiredService<WebSocketHandler>(),
            sp.GetRequiredService<OptimizationResultSerializer>(),
            configuration.Backtest.SwapTimeUtc,
            configuration,
            sp.GetRequiredService<NativeWorkloadProtectionService>(),
            sp.GetRequiredService<WELVORO.Core.Services.SymbolPropertiesDatabase>(),
            sp.GetRequiredService<WELVORO.Core.Services.TradingHoursDefinitionStore>(),
            OptimizationCpuCapacityGovernor.Shared,
            sp.GetRequiredService<FuturesContractClientCache>(),
            sp.GetRequiredService<BacktestFillStyleSettingsStore>(),
            sp.GetService<IRunDataPreparation>()));
        services.AddSingleton<OptimizationExportService>();
        // Walk-forward runs: windows optimized and tested through the optimization and backtest services.
        services.AddSingleton(sp => new WalkForwardService(
            sp.GetRequiredService<OptimizationService>(),
            sp.GetRequiredService<BacktestService>(),
            sp.GetRequiredService<ILogger<WalkForwardService>>(),
            sp.GetRequiredService<WalkForwardResultSerializer>(),
            sp.GetRequiredService<WebSocketHandler>(),
            sp.GetRequiredService<ResultSerializer>(),
            dataPreparation: sp.GetService<IRunDataPreparation>()));
        // Walk-forward batches: each item runs as a walk-forward through the walk-forward service, a
        // batch from optimizations starts from the stored runs; one folder a batch under the results folder.
        services.AddSingleton(sp => new WalkForwardBatchService(
            sp.GetRequiredService<WalkForwardService>(),
            configuration.GetResultsFolder(),
            sp.GetRequiredService<ILogger<WalkForwardBatchService>>(),
            sp.GetRequiredService<OptimizationResultSerializer>()));
        // The cTrader comparisons: one folder each under ctrader_comparison_cache beside the program.
        services.AddSingleton<CTraderComparisonService>();
        services.AddSingleton(sp => new PortfolioCTraderOptimizationResultSerializer(configuration.DataFolder!,
            sp.GetRequiredService<ILogger<PortfolioCTraderOptimizationResultSerializer>>()));
        // cTrader portfolio optimizations: a completed portfolio candidate's sleeves backtested in
        // cTrader; saved jobs left Running by an ended process are marked failed when it is first built.
        services.AddSingleton(sp =>
        {
            var service = new PortfolioCTraderOptimizationService(
                sp.GetRequiredService<ILogger<PortfolioCTraderOptimizationService>>(),
                sp.GetRequiredService<PortfolioCTraderOptimizationResultSerializer>(),
                sp.GetRequiredService<PortfolioOptimizationResultSerializer>(),
                sp.GetRequiredService<OptimizationResultSerializer>(),
                sp.GetRequiredService<WebSocketHandler>());
            service.InitializeAsync().GetAwaiter().GetResult();
            return service;
        });
        // Batch optimizations: plans run through the optimization service, their snapshots under the
        // results folder; the data a remote worker needs is copied to it first.
        services.AddSingleton<HistoricalDataSyncService>();
        services.AddSingleton(sp => new BatchOptimizationService(
            sp.GetRequiredService<OptimizationService>(),
            sp.GetRequiredService<OptimizationResultSerializer>(),
            configuration.GetResultsFolder(),
            sp.GetRequiredService<ILogger<BatchOptimizationService>>(),
            sp.GetRequiredService<WebSocketHandler>(),
            sp.GetRequiredService<RemoteWorkerClientFactory>(),
            sp.GetService<IRemoteJobTracker>(),
            sp.GetRequiredService<HistoricalDataSyncService>(),
            professionalTierGate: sp.GetService<WELVORO.Api.Security.IProfessionalTierGate>()));
        // The portfolio optimizations: one folder each under the data folder's portfolio-optimization folder.
        services.AddSingleton(sp => new PortfolioOptimizationResultSerializer(configuration.DataFolder!,
            sp.GetRequiredService<ILogger<PortfolioOptimizationResultSerializer>>()));
        services.AddSingleton(sp => new PortfolioOptimizationService(
            sp.GetRequiredService<PortfolioOptimizationResultSerializer>(),
            sp.GetRequiredService<OptimizationResultSerializer>(),
            sp.GetRequiredService<NativeWorkloadProtectionService>(),
            sp.GetRequiredService<ILogger<PortfolioOptimizationService>>(),
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<WebSocketHandler>(),
            OptimizationCpuCapacityGovernor.Shared));
    }
}
