using WELVORO.Api.Models;
using WELVORO.Core.Plugins;

namespace WELVORO.Api.Services;

public sealed partial class PluginManagementService
{
    public PluginManagementService(
        PluginSettingsStore settingsStore,
        PluginAlgorithmLoader loader,
        PluginFolderWatcher folderWatcher,
        WebSocketHandler webSocketHandler,
        ILogger<PluginManagementService> logger,
        PluginArtifactCatalogService catalogService)
    {
        _settingsStore = settingsStore;
        _loader = loader;
        _folderWatcher = folderWatcher;
        _webSocketHandler = webSocketHandler;
        _logger = logger;
        _catalogService = catalogService;
    }

    public PluginWorkspaceSettings GetSettings() => _settingsStore.Get();

    /// <summary>Saves the settings, points the loader at the new folders and rereads the artifact catalog.</summary>
    public async Task<PluginWorkspaceSettings> SaveSettingsAsync(UpdatePluginWorkspaceSettingsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var current = _settingsStore.Get();
        var saved = await _settingsStore.SaveAsync(new PluginWorkspaceSettings
        {
            DefaultFolder = request.DefaultFolder ?? current.DefaultFolder,
            WatchedFolders = request.WatchedFolders ?? current.WatchedFolders,
            ShadowCopyFolder = request.ShadowCopyFolder ?? current.ShadowCopyFolder
        }).ConfigureAwait(false);
        _loader.UpdateConfiguration(saved.WatchedFolders, saved.DefaultFolder, saved.ShadowCopyFolder!);
        _catalogService.Refresh();
        return saved;
    }

    /// <summary>A blank kind is an algorithm; otherwise algorithm, indicator or both, in any case.</summary>
    private static PluginScaffoldKind ParseKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
            return PluginScaffoldKind.Algorithm;
        return Enum.TryParse<PluginScaffoldKind>(kind.Trim(), ignoreCase: true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : throw new InvalidOperationException("Plugin kind must be algorithm, indicator or both: " + kind);
    }

    private static string NormalizeKind(PluginScaffoldKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>A blank target is the workspace's default folder; a given one is resolved to the real folder it names.</summary>
    private static string ResolveTargetRoot(string? targetFolder, PluginWorkspaceSettings settings) =>
        ResolvePhysicalPath(string.IsNullOrWhiteSpace(targetFolder) ? settings.DefaultFolder : targetFolder);

    /// <summary>The SDK assemblies a scaffold copies are those shipped beside the API.</summary>
    private static string ResolveSdkAssemblyPath(string fileName) => Path.Combine(AppContext.BaseDirectory, fileName);
}
