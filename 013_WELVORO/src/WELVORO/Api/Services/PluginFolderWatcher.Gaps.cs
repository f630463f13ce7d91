/*
 * Turns file-system events in the plug-in folders into batched reloads: the watcher handlers only
 * set _reloadRequested, and a timer tick swaps it back to zero and, if it was set, reloads the
 * loader with its current folders, refreshes the artifact catalog and tells all WebSocket clients
 * the catalog changed. The _isStarted flag gates each tick, so StopAsync stops reloads before it
 * tears the watchers down.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class PluginFolderWatcher
{
    private static readonly TimeSpan TimerInterval = TimeSpan.FromSeconds(2);

    private readonly object _watchersLock = new();
    private readonly List<FileSystemWatcher> _watchers = [];

    public PluginFolderWatcher(
        PluginAlgorithmLoader loader,
        WebSocketHandler webSocketHandler,
        ILogger<PluginFolderWatcher> logger,
        PluginArtifactCatalogService? catalogService = null)
    {
        _loader = loader;
        _webSocketHandler = webSocketHandler;
        _logger = logger;
        _catalogService = catalogService;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Cleared first, so a tick that fires while the watchers are being stopped returns without
        // reloading.
        _isStarted = false;
        _stopTrackingTimer?.Dispose();
        _stopTrackingTimer = null;
        StopWatchers();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _stopTrackingTimer?.Dispose();
        _startTrackingTimer?.Dispose();
        StopWatchers();
    }

    /// <summary>Loads what the watched folders hold before the watchers start, so the catalog is complete at start.</summary>
    private void EnsureSoftwareCatalogReady() => Reload();

    private void OnWatchedFileChanged(object sender, FileSystemEventArgs e)
    {
        if (IsReloadSignalPath(e.FullPath))
            Interlocked.Exchange(ref _reloadRequested, 1);
    }

    private void OnWatchedFileRenamed(object sender, RenamedEventArgs e)
    {
        // A rename counts when either the old or the new name is a signal path, so moving a file
        // into or out of place both trigger a reload.
        if (IsReloadSignalPath(e.OldFullPath) || IsReloadSignalPath(e.FullPath))
            Interlocked.Exchange(ref _reloadRequested, 1);
    }

    /// <summary>Changes seen since the last tick are applied together, once, and the clients told.</summary>
    private void OnTimerTick(object? state)
    {
        // Exchange clears the flag before the reload, so a change seen while reloading sets it
        // again and is picked up on the next tick instead of being lost.
        if (!_isStarted || Interlocked.Exchange(ref _reloadRequested, 0) == 0)
            return;
        try
        {
            Reload();
            var artifactsChanged = _catalogService?.Refresh() ?? false;
            // The broadcast task is not awaited, so the tick returns without waiting for clients
            // and an error inside that task is not caught here.
            _ = _webSocketHandler.BroadcastToAllAsync(new CatalogUpdatedWsMessage
            {
                AlgorithmsUpdated = true,
                IndicatorsUpdated = true,
            });
            if (artifactsChanged)
                _logger.LogInformation("Plugin artifact catalog changed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Plugin reload after a folder change failed");
        }
    }

    /// <summary>
    /// Reapplies the loader's own current folders, so the folders are rescanned without changing
    /// any setting; the watched list is copied before it is passed back.
    /// </summary>
    private void Reload() =>
        _loader.UpdateConfiguration(_loader.WatchedFolders.ToList(), _loader.PrimaryPluginsFolder, _loader.ShadowCopyRoot);

    /// <summary>
    /// The trailing separator lets a prefix check match only whole folder names.
    /// </summary>
    private static string NormalizePath(string path) =>
        string.IsNullOrWhiteSpace(path) ? "\0" : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
}
