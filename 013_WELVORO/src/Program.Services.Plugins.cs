using WELVORO.Api.Services;
using WELVORO.Core.Configuration;

public partial class Program
{
    /// <summary>
    /// The plug-in workspace settings (by default the configured plug-in folders, relative ones under
    /// the data folder), the loader over their folders, the folder watcher that loads what they hold
    /// at start and reloads on change, the artifact catalog, plug-in management and the algorithm
    /// catalog over the loader.
    /// </summary>
    static partial void AddPluginServices(IServiceCollection services, WelvoroConfiguration configuration)
    {
        services.AddSingleton<PluginSettingsStore>();
        services.AddSingleton(sp =>
        {
            var settings = sp.GetRequiredService<PluginSettingsStore>().Get();
            var loader = new PluginAlgorithmLoader(sp.GetRequiredService<ILogger<PluginAlgorithmLoader>>());
            loader.UpdateConfiguration(settings.WatchedFolders, settings.DefaultFolder, settings.ShadowCopyFolder!);
            return loader;
        });
        services.AddSingleton<PluginArtifactCatalogService>();
        services.AddSingleton<PluginFolderWatcher>();
        services.AddHostedService(sp => sp.GetRequiredService<PluginFolderWatcher>());
        services.AddSingleton<PluginManagementService>();
        services.AddSingleton<AlgorithmDiscoveryService>();
    }
}
