using WELVORO.Api.Services;

public partial class Program
{
    static partial void AddMarketDepthRecordingServices(IServiceCollection services)
    {
        services.AddSingleton<MarketDepthRecordingSettingsStore>();
        services.AddSingleton<MarketDepthRecordingService>();
        services.AddHostedService(sp => sp.GetRequiredService<MarketDepthRecordingService>());
    }
}
