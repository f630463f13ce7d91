using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.Api;

public sealed class PluginLoaderTests
{
    private const string PluginName = "SynoVik.MovingAverageCrossover";

    [Fact]
    public async Task The_plug_in_built_into_the_configured_folder_is_loaded_and_listed_with_its_hash()
    {
        await using var api = await ApiHost.StartAsync();
        var folder = Directory.CreateDirectory(Path.Combine(api.DataFolder, "plugins")).FullName;
        var built = Path.Combine(AppContext.BaseDirectory, PluginName + ".dll");
        File.Copy(built, Path.Combine(folder, PluginName + ".dll"));
        File.WriteAllText(Path.Combine(folder, PluginName + ".ammplugin.json"),
            $"{{\"pluginId\":\"{PluginName}\",\"entryAssembly\":\"{PluginName}.dll\"}}");

        var plugin = Assert.Single(api.App.Services.GetRequiredService<PluginAlgorithmLoader>().GetPlugins());
        Assert.Equal(PluginName, plugin.Name);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(built))), plugin.Hash, ignoreCase: true);
    }

    [Fact]
    public async Task An_upload_that_is_no_assembly_is_refused_and_leaves_the_folder_as_it_was()
    {
        await using var api = await ApiHost.StartAsync();
        var loader = api.App.Services.GetRequiredService<PluginAlgorithmLoader>();

        var result = loader.LoadPlugin("Broken", new MemoryStream("not an assembly"u8.ToArray()));

        Assert.False(result.Success);
        Assert.Empty(loader.GetPlugins());
        Assert.Empty(Directory.GetFiles(Path.Combine(api.DataFolder, "plugins")));
    }
}
