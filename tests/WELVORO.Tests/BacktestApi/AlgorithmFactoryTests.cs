/*
 * Copies a plug-in assembly and its manifest into a temporary watched folder and starts the API
 * with that folder set on the command line. It checks that the loader lists the plug-in with no
 * algorithm names and that the factory's Create throws from AlgorithmFactory.ResolveEntry. The
 * host is disposed before the finally block deletes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.BacktestApi;

public sealed class AlgorithmFactoryTests
{
    private const string PluginName = "SynoVik.MovingAverageCrossover";

    [Fact]
    public async Task The_registered_factory_finds_no_plug_in_algorithm_because_their_metadata_stops_at_the_message_table()
    {
        var folder = Directory.CreateTempSubdirectory("bt-plugins-").FullName;
        // The plug-in DLL must be in the test output directory for this copy to succeed.
        File.Copy(Path.Combine(AppContext.BaseDirectory, PluginName + ".dll"), Path.Combine(folder, PluginName + ".dll"));
        // The manifest ties the plug-in id to the file name of its entry assembly.
        File.WriteAllText(Path.Combine(folder, PluginName + ".ammplugin.json"),
            $"{{\"pluginId\":\"{PluginName}\",\"entryAssembly\":\"{PluginName}.dll\"}}");
        try
        {
            // The indexed key binds the folder as the first entry of Plugins:WatchedFolders.
            await using var api = await ApiHost.StartAsync("--Plugins:WatchedFolders:0=" + folder);
            var plugin = Assert.Single(api.App.Services.GetRequiredService<PluginAlgorithmLoader>().GetPlugins());
            var factory = api.App.Services.GetRequiredService<AlgorithmFactory>();

            var error = Record.Exception(() => factory.Create("MovingAverageCrossover", new Dictionary<string, object?> { ["FastPeriod"] = 3 }, null));

            // AlgorithmMetadata's type initializer reads Localization.Messages, so the plug-in
            // loads without algorithms, and the factory's no-match warning reads ProviderCatalog.
            Assert.Empty(plugin.AlgorithmNames);
            Assert.Contains("ProviderCatalog.BA", error!.StackTrace);
            Assert.Contains("AlgorithmFactory.ResolveEntry", error.StackTrace);
        }
        finally
        {
            // By the time this runs, await using has already disposed the host, so the host no
            // longer holds the files.
            Directory.Delete(folder, recursive: true);
        }
    }
}
