/*
 * Resolves the configured data, results, log and plugin folders to absolute paths and derives
 * fixed file and folder locations under the data folder. Relative settings resolve against the
 * process working directory, so results depend on where the host was started.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Reports local WELVORO host paths and runtime folders so the desktop shell
/// can show where data, configuration, logs, and plugins live.
/// </summary>
public sealed partial class SystemInfoService
{
    private readonly WelvoroConfiguration _configuration;
    private readonly string? _configurationPath;
    private (DateTime, TimeSpan)? _lastSample;

    public SystemInfoService(WelvoroConfiguration configuration)
    {
        _configuration = configuration;
    }

    public SystemPathsResponse GetPaths()
    {
        var dataFolder = Path.GetFullPath(_configuration.DataFolder);
        var resultsFolder = Path.GetFullPath(_configuration.GetResultsFolder());
        // A missing or blank log folder falls back to "logs" under the working directory.
        var logFolder = Path.GetFullPath(
            string.IsNullOrWhiteSpace(_configuration.Logging?.LogFolder)
                ? "logs"
                : _configuration.Logging.LogFolder);

        var pluginFolders = new List<string>();
        if (_configuration.Plugins != null)
        {
            if (!string.IsNullOrWhiteSpace(_configuration.Plugins.DefaultFolder))
                pluginFolders.Add(Path.GetFullPath(_configuration.Plugins.DefaultFolder));

            // Blank watched-folder entries are skipped.
            pluginFolders.AddRange(_configuration.Plugins.WatchedFolders
                .Where(static folder => !string.IsNullOrWhiteSpace(folder))
                .Select(Path.GetFullPath));
        }

        // Derived paths sit under the resolved data folder; with working directory /app and
        // DataFolder "data", LiveTradingFolder is /app/data/live.
        return new SystemPathsResponse
        {
            DataFolder = dataFolder,
            ResultsFolder = resultsFolder,
            LogFolder = logFolder,
            SymbolPropertiesFile = Path.Combine(dataFolder, "symbol-properties", "symbol-properties-database.csv"),
            LiveTradingFolder = Path.Combine(dataFolder, "live"),
            MarketDepthSettingsFolder = Path.Combine(dataFolder, "market-depth"),
            TradingSettingsFile = Path.Combine(dataFolder, "execution", "trading-settings.json"),
            ConfigFile = _configurationPath == null ? null : Path.GetFullPath(_configurationPath),
            McpHttpPath = _configuration.Mcp?.HttpPath ?? "/mcp",
            PluginFolders = pluginFolders.Distinct(StringComparer.Ordinal).ToList(),
            DataFolderExists = Directory.Exists(dataFolder)
        };
    }
}
