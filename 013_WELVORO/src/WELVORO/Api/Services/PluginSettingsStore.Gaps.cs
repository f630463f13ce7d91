/*
 * Reads and writes the plug-in workspace settings file in the data folder. Get returns the saved
 * settings passed through BuildSettings, or settings built from the configured plug-in folders
 * when the file is absent, deserializes to null, or fails with a JSON, IO or access error; other
 * exceptions propagate. SaveAsync normalizes through the same BuildSettings before writing, so
 * what is saved and what Get returns share one shape.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>The plug-in registry's default folders, relative to the data folder.</summary>
public static class PluginRuntimeRegistryConstants
{
    public const string DefaultShadowCopyFolderRelativePath = "plugins-shadow";
    public const string SettingsFileName = "plugin-workspace.json";
}

public sealed partial class PluginSettingsStore
{
    private readonly object _sync = new();

    static PluginSettingsStore()
    {
        // Web defaults give camelCase names and case-insensitive reading; only the write options
        // indent the output.
        ReadJsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        WriteJsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
    }

    /// <summary>The settings live in the data folder; until they are saved, the configured plug-in folders are used.</summary>
    public PluginSettingsStore(WelvoroConfiguration configuration, ILogger<PluginSettingsStore> logger)
    {
        _configuration = configuration;
        _logger = logger;
        _settingsFilePath = configuration.ResolvePath(PluginRuntimeRegistryConstants.SettingsFileName);
    }

    /// <summary>The saved settings, normalized; the defaults when none are saved or the file cannot be read.</summary>
    public PluginWorkspaceSettings Get()
    {
        lock (_sync)
        {
            if (!File.Exists(_settingsFilePath))
                return GetDefaultSettings();
            try
            {
                var saved = JsonSerializer.Deserialize<PluginWorkspaceSettings>(File.ReadAllText(_settingsFilePath), ReadJsonOptions);
                // A file holding only JSON null deserializes to null and falls back to the
                // defaults like a missing file.
                return saved is null ? GetDefaultSettings() : BuildSettings(saved);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Failed to read plugin workspace settings from {Path}; using the defaults", _settingsFilePath);
                return GetDefaultSettings();
            }
        }
    }

    /// <summary>Normalizes and writes the settings, and returns what was written.</summary>
    public async Task<PluginWorkspaceSettings> SaveAsync(PluginWorkspaceSettings settings, CancellationToken cancellationToken = default)
    {
        var normalized = BuildSettings(settings);
        // The data folder may not exist yet on a first save, so it is created before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsFilePath)!);
        var json = JsonSerializer.Serialize(normalized, WriteJsonOptions);
        await File.WriteAllTextAsync(_settingsFilePath, json, cancellationToken).ConfigureAwait(false);
        return normalized;
    }

    private PluginWorkspaceSettings GetDefaultSettings()
    {
        var plugins = _configuration.Plugins ?? new PluginsConfiguration();
        var defaultFolder = NormalizePath(_configuration.ResolvePath(plugins.DefaultFolder));
        return new PluginWorkspaceSettings
        {
            DefaultFolder = defaultFolder,
            WatchedFolders = plugins.WatchedFolders.Where(HasText).Select(folder => NormalizePath(_configuration.ResolvePath(folder)))
                .Prepend(defaultFolder).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            ShadowCopyFolder = NormalizePath(_configuration.ResolvePath(plugins.ShadowCopyFolder
                ?? PluginRuntimeRegistryConstants.DefaultShadowCopyFolderRelativePath))
        };
    }

    private static bool HasText(string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Trims, resolves against the configuration, makes the path full and drops a trailing
    /// separator, so "plugins/" and " plugins" end up equal.
    /// </summary>
    private string NormalizePath(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(_configuration.ResolvePath(path.Trim())));
}
