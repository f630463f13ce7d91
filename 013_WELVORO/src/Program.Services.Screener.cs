using WELVORO.Api.Services.Screener;
using WELVORO.Core.Configuration;

public partial class Program
{
    /// <summary>
    /// The screener sessions (over the local bars of the data folder) and the stored screener
    /// configurations, one JSON file each under the data folder's screeners folder.
    /// </summary>
    static partial void AddScreenerServices(IServiceCollection services, WelvoroConfiguration configuration)
    {
        services.AddSingleton<ScreenerManager>();
        services.AddSingleton(sp => new ScreenerConfigStore(Path.Combine(configuration.DataFolder!, "screeners"),
            sp.GetRequiredService<ILogger<ScreenerConfigStore>>()));
    }
}
