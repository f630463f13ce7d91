/*
 * Normalizes workspace settings. It fills the default folder, builds a deduplicated watched-folder
 * list with the default first, and falls back to configuration for the shadow-copy folder.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace WELVORO.Api.Services;

/// <summary>
/// Persists workspace settings for new plugin authoring.
/// </summary>
public sealed partial class PluginSettingsStore
{
    private readonly string _settingsFilePath;
    private readonly WelvoroConfiguration _configuration;
    private readonly ILogger<PluginSettingsStore> _logger;
    private static readonly JsonSerializerOptions ReadJsonOptions;
    private static readonly JsonSerializerOptions WriteJsonOptions;

    private PluginWorkspaceSettings BuildSettings(PluginWorkspaceSettings settings)
    {
        var normalizedDefaultFolder = HasText(settings.DefaultFolder)
            ? NormalizePath(settings.DefaultFolder)
            : GetDefaultSettings().DefaultFolder;

        // A null list counts as empty. Prepend puts the default folder first, and Distinct keeps
        // first occurrences case-insensitively, so the default stays first even when it is listed
        // again. For example, default C:\P with ["c:\p", "", "D:\X"] gives [C:\P, D:\X] when
        // NormalizePath leaves the text unchanged.
        var normalizedWatchedFolders = (settings.WatchedFolders ?? [])
            .Where(HasText)
            .Prepend(normalizedDefaultFolder)
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(NormalizePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A blank value falls back to the configured plugin shadow-copy folder, or to the runtime
        // default relative path, resolved through the configuration.
        var normalizedShadowCopyFolder = HasText(settings.ShadowCopyFolder)
            ? NormalizePath(settings.ShadowCopyFolder!)
            : _configuration.ResolvePath(_configuration.Plugins?.ShadowCopyFolder
                ?? PluginRuntimeRegistryConstants.DefaultShadowCopyFolderRelativePath);

        return new PluginWorkspaceSettings
        {
            DefaultFolder = normalizedDefaultFolder,
            WatchedFolders = normalizedWatchedFolders,
            ShadowCopyFolder = normalizedShadowCopyFolder
        };
    }
}
