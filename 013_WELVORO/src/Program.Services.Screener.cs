using WELVORO.Api.Services;
using WELVORO.Api.Services.Fundamentals;
using WELVORO.Api.Services.Instruments;
using WELVORO.Api.Services.Screener;
using WELVORO.Api.Services.Screener.Prescreen;
using WELVORO.Core.Configuration;

public partial class Program
{
    /// <summary>
    /// The screener sessions (over the local bars of the data folder) and the stored screener
    /// configurations, one JSON file each under the data folder's screeners folder; the prescreens,
    /// their instrument groups and the fundamentals cache, each in its own folder there too; the
    /// chart indicator catalog over the plug-in loader and the trading venue catalog.
    /// </summary>
    static partial void AddScreenerServices(IServiceCollection services, WelvoroConfiguration configuration)
    {
        services.AddSingleton<ScreenerManager>();
        services.AddSingleton(sp => new ScreenerConfigStore(Path.Combine(configuration.DataFolder!, "screeners"),
            sp.GetRequiredService<ILogger<ScreenerConfigStore>>()));
        services.AddSingleton(sp => new InstrumentGroupStore(Path.Combine(configuration.DataFolder!, "instrument-groups"),
            sp.GetRequiredService<ILogger<InstrumentGroupStore>>()));
        services.AddSingleton<MassiveFundamentalsService>();
        services.AddSingleton(new ScreenerPrescreenStore(Path.Combine(configuration.DataFolder!, "prescreens")));
        services.AddSingleton<ScreenerPrescreenService>();
        services.AddHostedService<ScreenerPrescreenScheduler>();
        services.AddSingleton<ChartIndicatorCatalogService>();
        services.AddSingleton<TradingVenueCatalogService>();
    }
}
