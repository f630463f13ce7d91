using WELVORO.Api.Services;
using WELVORO.Core.Configuration;

public partial class Program
{
    /// <summary>
    /// The plug-in loader over the configured plug-in folders (relative ones under the data folder),
    /// loading what they hold when it is first asked for, and the algorithm catalog over it.
    /// </summary>
    static partial void AddPluginServices(IServiceCollection services, WelvoroConfiguration configuration)
    {
        services.AddSingleton(sp =>
        {
            var plugins = configuration.Plugins ?? new PluginsConfiguration();
            var dataFolder = configuration.DataFolder!;
            var primary = Path.Combine(dataFolder, plugins.DefaultFolder);
            var loader = new PluginAlgorithmLoader(sp.GetRequiredService<ILogger<PluginAlgorithmLoader>>());
            loader.UpdateConfiguration(
                new[] { primary }.Concat(plugins.WatchedFolders.Select(folder => Path.Combine(dataFolder, folder))),
                primary,
                Path.Combine(dataFolder, plugins.ShadowCopyFolder ?? "plugins-shadow"));
            return loader;
        });
        services.AddSingleton<AlgorithmDiscoveryService>();
    }
}
