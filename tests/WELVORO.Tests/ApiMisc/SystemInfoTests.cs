using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.ApiMisc;

public class SystemInfoTests
{
    [Fact]
    public void SystemInfoReportsTheHostFoldersDerivedFromTheDataFolder()
    {
        // What GET /api/system-info answers: every path absolute, the fixed files under the data
        // folder, a blank log folder falling back to "logs", and after the default plug-in folder the
        // watched ones with blanks skipped and a folder named twice listed once.
        var data = Directory.CreateTempSubdirectory("apimisc-sysinfo").FullName;
        var plugins = Path.Combine(data, "plugins");
        var extra = Path.Combine(data, "more-plugins");
        var configuration = new WelvoroConfiguration
        {
            DataFolderLinux = data, DataFolderWindows = data, DataFolderMac = data,
            Logging = new LoggingConfiguration { LogFolder = " " },
            Plugins = new PluginsConfiguration { WatchedFolders = [plugins, " ", extra, plugins] }
        };

        var paths = new SystemInfoService(configuration).GetPaths();

        Assert.Equal(Path.GetFullPath(data), paths.DataFolder);
        Assert.True(paths.DataFolderExists);
        Assert.Equal(Path.GetFullPath("logs"), paths.LogFolder);
        Assert.Equal(Path.Combine(paths.DataFolder, "execution", "trading-settings.json"), paths.TradingSettingsFile);
        Assert.Equal(new[] { plugins, extra }, paths.PluginFolders.Skip(1));
        Assert.Null(paths.ConfigFile);
        Directory.Delete(data, true);
    }

    [Fact]
    public void A_configured_plugin_folder_rooted_for_this_host_is_the_default_one()
    {
        // A slash-rooted folder is native on Linux and macOS and a drive-letter one on Windows;
        // either is used as given rather than swapped for the platform default.
        var folder = OperatingSystem.IsWindows() ? @"C:\welvoro-plugins" : "/tmp/welvoro-plugins";
        var configuration = new WelvoroConfiguration { Plugins = new PluginsConfiguration { DefaultFolder = folder } };

        Assert.Equal(folder, new SystemInfoService(configuration).GetPaths().PluginFolders[0]);
    }
}
