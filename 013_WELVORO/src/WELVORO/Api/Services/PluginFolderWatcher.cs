/*
 * Watches the plugin folders through FileSystemWatcher instances, keeps them in a list shared
 * under _watchersLock, and runs a recurring timer. StartAsync creates each watched folder,
 * prepares and refreshes the catalog, starts watcher setup on a background task, and then arms the
 * timer. StopWatchers takes the same list under the lock and detaches its watchers.
 * IsReloadSignalPath decides which paths count as reload signals and ignores anything under the
 * shadow-copy root. ComputeOutputFingerprint hashes an entry assembly's location and content
 * together with a signature string.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Licensing;
using WELVORO.Core.Plugins;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;

public sealed partial class PluginFolderWatcher : IHostedService, IDisposable
{
    private readonly PluginAlgorithmLoader _loader;
    private readonly WebSocketHandler _webSocketHandler;
    private readonly ILogger<PluginFolderWatcher> _logger;
    private readonly PluginArtifactCatalogService? _catalogService;

    private Timer? _startTrackingTimer;
    private Timer? _stopTrackingTimer;
    private bool _tradingBusy;
    private bool _isStarted;
    private int _startTrackingRequested;
    private int _stopTrackingRequested;
    private int _reloadRequested;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _isStarted = true;

        // FileSystemWatcher's constructor throws for a directory that does not exist, so every
        // folder is created before InitializeWatchers runs.
        foreach (var watchedFolder in _loader.WatchedFolders)
            Directory.CreateDirectory(watchedFolder);

        EnsureSoftwareCatalogReady();
        _catalogService?.Refresh();
        // Setup runs on the thread pool, so StartAsync returns without waiting for it. The token
        // can only cancel the task before it starts.
        _ = Task.Run(() => InitializeWatchers(), cancellationToken);
        // The first tick comes one TimerInterval after start, and later ticks repeat at that same
        // interval.
        _stopTrackingTimer = new Timer(
            OnTimerTick,
            state: null,
            dueTime: TimerInterval,
            period: TimerInterval);
        _logger.LogInformation("Plugin folder watcher started for {Folders}", string.Join(", ", _loader.WatchedFolders));
        return Task.CompletedTask;
    }

    private void InitializeWatchers()
    {
        foreach (var watchedFolder in _loader.WatchedFolders)
        {
            try
            {
                // The filter "*" with subdirectories and these NotifyFilters raises events for
                // created, deleted, renamed and rewritten files and folders at any depth.
                var watcher = new FileSystemWatcher(watchedFolder)
                {
                    Filter = "*",
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName
                                 | NotifyFilters.DirectoryName
                                 | NotifyFilters.LastWrite
                                 | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true
                };

                watcher.Created += OnWatchedFileChanged;
                watcher.Changed += OnWatchedFileChanged;
                watcher.Deleted += OnWatchedFileChanged;
                watcher.Renamed += OnWatchedFileRenamed;

                // The lock is needed because StopWatchers can snapshot and clear the list while
                // this background loop is still adding to it.
                lock (_watchersLock)
                {
                    _watchers.Add(watcher);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to initialize FileSystemWatcher for {Folder}", watchedFolder);
            }
        }
    }

    private bool IsReloadSignalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var fullPath = Path.GetFullPath(path);
        // Paths under the shadow-copy root never count. With a root of C:\p\shadow, the path
        // C:\p\shadow\a.dll returns false.
        if (fullPath.StartsWith(NormalizePath(_loader.ShadowCopyRoot), StringComparison.OrdinalIgnoreCase))
            return false;

        // A path with no extension, such as a folder, counts as a signal.
        if (!Path.HasExtension(fullPath))
            return true;

        if (fullPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            || fullPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            || fullPath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)
            || fullPath.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)
            || fullPath.EndsWith(".vsix", StringComparison.OrdinalIgnoreCase)
            || fullPath.EndsWith(".welvoro", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any other extension is decided by the catalog's artifact check.
        return PluginArtifactCatalogService.IsPotentialArtifactPath(fullPath);
    }

    /// <summary>
    /// BinaryWriter writes both full paths and the signature length-prefixed, plus the 32-byte
    /// SHA-256 of the entry assembly's bytes. That stream is hashed again into 64 lowercase hex
    /// characters. The dependency assembly adds only its path, not its content.
    /// </summary>
    private static string ComputeOutputFingerprint(string entryAssemblyPath, string dependencyAssemblyPath, string outputSignature)
    {
        using var hash = SHA256.Create();
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Path.GetFullPath(entryAssemblyPath));
            writer.Write(Path.GetFullPath(dependencyAssemblyPath));
            writer.Write(SHA256.HashData(File.ReadAllBytes(entryAssemblyPath)));
            writer.Write(outputSignature);
            writer.Flush();
        }

        // The stream must be rewound, because ComputeHash reads from the current position.
        stream.Position = 0;
        return Convert.ToHexString(hash.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Stops the configured filesystem watchers so they release their handles
    /// on the plugin folders.
    /// </summary>
    /// <remarks>
    /// Unsubscribes each handler before disposing.
    /// Safe to call multiple times.
    /// </remarks>
    private void StopWatchers()
    {
        FileSystemWatcher[] watchers;
        // The snapshot and clear happen under the lock, and disposal happens outside it. A second
        // call finds an empty list and does nothing.
        lock (_watchersLock)
        {
            watchers = _watchers.ToArray();
            _watchers.Clear();
        }

        for (var i = 0; i < watchers.Length; i++)
        {
            var watcher = watchers[i];
            // Events are turned off first, so no new callbacks start while the handlers are being
            // detached.
            watcher.EnableRaisingEvents = false;
            watcher.Created -= OnWatchedFileChanged;
            watcher.Changed -= OnWatchedFileChanged;
            watcher.Deleted -= OnWatchedFileChanged;
            watcher.Renamed -= OnWatchedFileRenamed;
            watcher.Dispose();
        }
    }
}
