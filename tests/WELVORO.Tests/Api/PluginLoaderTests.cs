/*
 * Tests the plug-in loader and the services around it against a running API host. The tests cover
 * loading a built plug-in from a configured folder, refusing an upload that is not an assembly,
 * saving watched folders, and listing chart templates found in a plug-in folder.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.Api;

public sealed class PluginLoaderTests
{
    private const string PluginName = "SynoVik.MovingAverageCrossover";

    [Fact]
    public async Task The_plug_in_built_into_a_configured_folder_is_loaded_at_start_and_listed_with_its_hash()
    {
        var folder = Directory.CreateTempSubdirectory("api-plugins-").FullName;
        var built = Path.Combine(AppContext.BaseDirectory, PluginName + ".dll");
        // The plug-in assembly built beside the tests is copied in with a manifest naming its id
        // and entry assembly.
        File.Copy(built, Path.Combine(folder, PluginName + ".dll"));
        File.WriteAllText(Path.Combine(folder, PluginName + ".ammplugin.json"),
            $"{{\"pluginId\":\"{PluginName}\",\"entryAssembly\":\"{PluginName}.dll\"}}");
        try
        {
            // The folder is passed through configuration as the first watched folder, so it is
            // scanned when the host starts.
            await using var api = await ApiHost.StartAsync("--Plugins:WatchedFolders:0=" + folder);

            var plugin = Assert.Single(api.App.Services.GetRequiredService<PluginAlgorithmLoader>().GetPlugins());
            Assert.Equal(PluginName, plugin.Name);
            // The listed hash is the SHA-256 of the assembly bytes as hex, compared ignoring case.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(built))), plugin.Hash, ignoreCase: true);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task An_upload_that_is_no_assembly_is_refused_and_leaves_the_folder_as_it_was()
    {
        await using var api = await ApiHost.StartAsync();
        var loader = api.App.Services.GetRequiredService<PluginAlgorithmLoader>();

        // The upload must fail, list nothing and leave no file behind in the default plugins
        // folder.
        var result = loader.LoadPlugin("Broken", new MemoryStream("not an assembly"u8.ToArray()));

        Assert.False(result.Success);
        Assert.Empty(loader.GetPlugins());
        Assert.Empty(Directory.GetFiles(Path.Combine(api.DataFolder, "plugins")));
    }

    [Fact]
    public async Task Saved_workspace_settings_point_the_loader_at_their_folders()
    {
        await using var api = await ApiHost.StartAsync();
        var management = api.App.Services.GetRequiredService<PluginManagementService>();
        var extra = Directory.CreateDirectory(Path.Combine(api.DataFolder, "more-plugins")).FullName;

        // Only the extra folder is saved; the result puts the default plugins folder in front of
        // it.
        var saved = await management.SaveSettingsAsync(new UpdatePluginWorkspaceSettingsRequest { WatchedFolders = [extra] });

        // The default folder stays first; the settings are read back as saved.
        Assert.Equal([Path.Combine(api.DataFolder, "plugins"), extra], saved.WatchedFolders);
        Assert.Equal(saved.WatchedFolders, management.GetSettings().WatchedFolders);
        // The loader is pointed at the same folders the settings store returns.
        Assert.Equal(saved.WatchedFolders, api.App.Services.GetRequiredService<PluginAlgorithmLoader>().WatchedFolders);
    }

    [Fact]
    public async Task The_artifact_catalog_lists_templates_in_the_plug_in_folder_and_skips_broken_ones()
    {
        await using var api = await ApiHost.StartAsync();
        // Templates are read from a Charts folder inside a plug-in's folder, here the Demo
        // plug-in.
        var charts = Directory.CreateDirectory(Path.Combine(api.DataFolder, "plugins", "Demo", "Charts")).FullName;
        File.WriteAllText(Path.Combine(charts, "trend.json"), "{\"name\":\"Trend chart\"}");
        File.WriteAllText(Path.Combine(charts, "broken.json"), "{ not json");
        var catalog = api.App.Services.GetRequiredService<PluginArtifactCatalogService>();

        // Refresh returns true here. The broken file is skipped, leaving one entry whose name
        // comes from its JSON and whose content is returned unchanged.
        Assert.True(catalog.Refresh());

        var entry = Assert.Single(catalog.GetCatalog("Demo"));
        Assert.Equal((PluginArtifactCatalogService.ChartTemplateKind, "Trend chart"), (entry.Kind, entry.Name));
        Assert.True(catalog.TryGetContent(entry.Id, out var content));
        Assert.Equal("{\"name\":\"Trend chart\"}", content);
        Assert.Empty(catalog.GetCatalog("Other"));
    }
}
