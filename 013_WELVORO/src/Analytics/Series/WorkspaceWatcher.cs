/*
 * Watches each target's root folder for its marker files and turns file changes into
 * history-updated WebSocket messages. The constructor validates the targets, and StartAsync
 * records a baseline snapshot per category before any watcher starts, so the first event always
 * has something to diff against. Every watcher event rescans the whole target, diffs the new
 * snapshot against the stored one under the shared lock, and passes each changed resource id to
 * SchedulePublish. A watcher error logs once per category and restarts that watcher in the
 * background. BroadcastAsync sends one message per resource and stops early on cancellation or
 * disposal.
 */
using WELVORO.Api.Services;
using Microsoft.Extensions.Logging;

namespace Analytics.Series;

internal sealed partial class WorkspaceWatcher : IDisposable
{
    private readonly WebSocketHandler _wsHandler;
    private readonly ILogger _logger;
    private readonly IReadOnlyList<RequestScope> _targets;
    private readonly TimeSpan _debounceInterval;
    private readonly bool _enableFileSystemWatcher;
    /// <summary>
    /// Guards every field below that event handlers and background work can touch concurrently.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly HashSet<Task> _debouncedTasks = [];
    private readonly CancellationTokenSource _shutdownCts = new();
    /// <summary>
    /// Categories with a watcher restart underway; a failed Add means one is already running, so
    /// repeated errors don't start more restarts.
    /// </summary>
    private readonly HashSet<string> _pendingCategories = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest snapshot per category, matched case-insensitively like the category check in the
    /// constructor; each change event replaces the whole inner dictionary.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, FileState>> _snapshots = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<ResourceKey> _trackedResources = [];

    private System.Threading.Timer? _timer;
    private bool _initialized;
    private bool _disposed;

    public WorkspaceWatcher(
        WebSocketHandler wsHandler,
        ILogger logger,
        IReadOnlyList<RequestScope> targets,
        TimeSpan? debounceInterval = null,
        bool enableFileSystemWatcher = true)
    {
        _wsHandler = wsHandler ?? throw new ArgumentNullException(nameof(wsHandler));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _targets = targets ?? throw new ArgumentNullException(nameof(targets));
        if (_targets.Count == 0)
            throw new ArgumentException("At least one optimization target is required.", nameof(targets));

        // Rejects categories that differ only in case, such as "Sales" and "sales", because both
        // would map to the same snapshot entry.
        if (_targets.Select(t => t.Category).Distinct(StringComparer.OrdinalIgnoreCase).Count() != _targets.Count)
            throw new ArgumentException("Optimization target categories must be unique.", nameof(targets));

        foreach (var target in _targets)
        {
            if (string.IsNullOrWhiteSpace(target.Category)
                || string.IsNullOrWhiteSpace(target.RootFolder)
                || target.MarkerFileNames.Count == 0
                || target.MarkerFileNames.Any(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException("Optimization targets require a category, root folder, and marker file names.", nameof(targets));
            }
        }

        // A null argument means the default interval; zero or negative values are rejected just
        // below.
        _debounceInterval = debounceInterval ?? DefaultDebounceInterval;
        if (_debounceInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(debounceInterval), "Debounce interval must be positive.");

        _enableFileSystemWatcher = enableFileSystemWatcher;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (_disposed)
                throw new InvalidOperationException("Optimization change monitor has been disposed.");
            if (_initialized)
                throw new InvalidOperationException("Optimization change monitor was already started.");

            // Snapshots are taken inside the lock, so a handler that fires early sees either no
            // entry for the category or a complete one.
            _snapshots.Clear();
            foreach (var target in _targets)
            {
                Directory.CreateDirectory(target.RootFolder);
                _snapshots[target.Category] = CaptureSnapshot(target);
            }

            // Set before the watchers start, so a second StartAsync call fails even while startup
            // is still running or being rolled back.
            _initialized = true;
        }

        try
        {
            if (_enableFileSystemWatcher)
            {
                foreach (var target in _targets)
                    StartWatcher(target);
                OnWatchersStarted();
            }
        }
        catch
        {
            // Waits synchronously for StopAsync to tear down any watchers already created, then
            // rethrows the original exception.
            StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            throw;
        }

        _logger.LogInformation(
            "Optimization change monitor started for categories: {Categories}",
            string.Join(", ", _targets.Select(target => target.Category)));

        // All the work above is synchronous, so the returned task is already completed.
        return Task.CompletedTask;
    }

    private void StartWatcher(RequestScope target)
    {
        Directory.CreateDirectory(target.RootFolder);

        var watcher = new FileSystemWatcher(target.RootFolder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
        };
        // Clears any existing filters, so only the marker file names added below raise events.
        watcher.Filters.Clear();
        foreach (var markerFileName in target.MarkerFileNames.Distinct(StringComparer.OrdinalIgnoreCase))
            watcher.Filters.Add(markerFileName);

        // The event arguments are ignored; every kind of event triggers a full rescan of the
        // target instead of handling the single path.
        watcher.Created += (_, _) => OnFileSystemChange(target);
        watcher.Changed += (_, _) => OnFileSystemChange(target);
        watcher.Deleted += (_, _) => OnFileSystemChange(target);
        watcher.Renamed += (_, _) => OnFileSystemChange(target);
        watcher.Error += (_, error) => OnWatcherError(target, watcher, error.GetException());

        // Registration and enabling happen under the lock, so a watcher created while disposal
        // runs is disposed here rather than left running.
        lock (_sync)
        {
            if (_disposed)
            {
                watcher.Dispose();
                return;
            }

            _watchers.Add(watcher);
            watcher.EnableRaisingEvents = true;
        }
    }

    private void OnFileSystemChange(RequestScope target)
    {
        // The filesystem scan runs outside the lock to keep disk I/O from blocking other handlers;
        // only the diff and swap below are locked.
        var snapshot = CaptureSnapshot(target);

        List<string> changed;
        lock (_sync)
        {
            if (_disposed)
                return;

            changed = CompareSnapshots(_snapshots[target.Category], snapshot);
            _snapshots[target.Category] = snapshot;
        }

        // Publishing is scheduled after the lock is released.
        foreach (var resourceId in changed)
            SchedulePublish(target.Category, resourceId);
    }

    private void OnWatcherError(
        RequestScope target,
        FileSystemWatcher watcher,
        Exception error)
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            if (!_pendingCategories.Add(target.Category))
                return;
        }

        _logger.LogError(error, "Optimization change monitor watcher stopped for category {Category}.", target.Category);
        RunBackground(cancellationToken => RestartWatcherAsync(target, watcher, cancellationToken));
    }

    private async Task BroadcastAsync(
        IReadOnlyList<ResourceKey> resources,
        CancellationToken cancellationToken)
    {
        foreach (var resource in resources)
        {
            // Checked before each message, so cancelling mid-list skips the rest but never
            // interrupts a send already in progress.
            if (cancellationToken.IsCancellationRequested)
                return;

            lock (_sync)
            {
                if (_disposed)
                    return;
            }

            try
            {
                await _wsHandler.BroadcastToAllAsync(new HistoryUpdatedWsMessage
                {
                    Category = resource.Category,
                    ResourceId = resource.ResourceId,
                }).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A failed send is logged and the loop continues, so one failure doesn't block the
                // rest of the batch.
                _logger.LogError(
                    exception,
                    "Failed to publish historyUpdated for {Category}/{ResourceId}.",
                    resource.Category,
                    resource.ResourceId);
            }
        }
    }

    private static FileState? CreateMarkerSnapshot(
        RequestScope target,
        string resourceFolder)
    {
        // Markers are tried in list order, and the first existing file wins: with markers "a.json"
        // and "b.json" and only b.json present, the state describes b.json.
        foreach (var markerFileName in target.MarkerFileNames)
        {
            var file = new FileInfo(Path.Combine(resourceFolder, markerFileName));
            if (!file.Exists)
                continue;

            return new FileState(
                markerFileName,
                file.Length,
                file.CreationTimeUtc.Ticks,
                file.LastWriteTimeUtc.Ticks);
        }

        // Null means no marker file exists in this folder.
        return null;
    }
}
