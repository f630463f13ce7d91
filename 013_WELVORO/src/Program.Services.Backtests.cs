using Microsoft.Extensions.DependencyInjection.Extensions;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.Services;

public partial class Program
{
    /// <summary>The backtest services: the algorithm factory over the plug-in loader's catalog, the run's data preparation, and BacktestService as BuildBacktestService builds it.</summary>
    static partial void AddBacktestServices(IServiceCollection services)
    {
        services.AddSingleton<AlgorithmFactory>();
        services.AddSingleton<ResultSerializer>();
        services.AddSingleton<BacktestFillStyleSettingsStore>();
        services.AddSingleton<BatchBacktestResultSerializer>();
        // The chart-indicator cache of the candidate charts: 64 entries, 512 MB, a day at most.
        services.AddSingleton(sp => PersistedChartIndicatorCache.CreateUnder(
            Path.Combine(DataFolderOf(sp), "chart-indicator-cache"), 512L * 1024 * 1024, 64, TimeSpan.FromDays(1)));
        // The artifact access check the result handlers run first, over the remote job tracker.
        services.AddSingleton<JobHistoryCatalogService>();
        services.TryAddSingleton<NativeWorkloadProtectionService>();
        services.TryAddSingleton(sp => new SymbolPropertiesDatabase(DataFolderOf(sp)));
        services.TryAddSingleton(sp => new TradingHoursDefinitionStore(DataFolderOf(sp)));
        // The live broker client factory is registered with the live services where it is built.
        services.TryAddSingleton(sp => new FuturesContractClientCache(
            sp.GetService<WELVORO.Core.LiveBroker.ILiveBrokerClientFactory>()!,
            sp.GetRequiredService<WelvoroConfiguration>(),
            sp.GetRequiredService<ILogger<FuturesContractClientCache>>()));
        // The run's data preparation: coverage through the data-capacity service, downloads through
        // the history sources that fetch bars (Alpaca, Massive, cTrader) and the readiness checks of Binance and its local bar files.
        services.TryAddSingleton<IRunDataPreparation>(sp =>
        {
            var configuration = sp.GetRequiredService<WelvoroConfiguration>();
            var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
            var instruments = InstrumentClientFactory.Create(configuration, sp.GetRequiredService<FuturesContractClientCache>());
            var coverage = sp.GetService<DataCoverageService>() ?? new DataCoverageService(DataFolderOf(sp), configuration,
                sp.GetService<WELVORO.Core.Security.IBrokerCredentialService>(), null, null, sp.GetService<ILogger<DataCoverageService>>());
            return new RunDataPreparationService(
                DataFolderOf(sp),
                [
                    new App.Datafeeds.AlpacaBarProvider(() => configuration, () => sp.GetRequiredService<WELVORO.Core.Security.IBrokerCredentialService>(), loggerFactory),
                    new App.Datafeeds.MassiveBarProvider(() => configuration, () => sp.GetService<WELVORO.Massive.MassiveDataService>()),
                    new App.Datafeeds.BinanceHistoryProvider(() => configuration, loggerFactory),
                    new App.Datafeeds.BinaryBarResolver(() => configuration, instruments),
                    new App.Datafeeds.CTraderHistoryProvider(() => configuration,
                        () => sp.GetService<WELVORO.CTrader.Services.CTraderDataService>()!, () => sp.GetService<CTraderAccountDataServiceFactory>()!),
                ],
                new App.Datafeeds.DataCoverageHandler(coverage),
                instruments,
                sp.GetRequiredService<SymbolPropertiesDatabase>(),
                sp.GetRequiredService<ILogger<RunDataPreparationService>>());
        });
        services.AddSingleton(BuildBacktestService);
    }

    private static string DataFolderOf(IServiceProvider sp) =>
        sp.GetRequiredService<WelvoroConfiguration>().DataFolder ?? AppContext.BaseDirectory;
}
