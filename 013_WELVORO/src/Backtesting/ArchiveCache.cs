/*
 * Caches bar windows per archive series key so that concurrent callers of one key share a single
 * load. Under a lock, each request drops other idle entries, then refreshes or creates its own
 * entry, and evicts the oldest entries when full. The load itself starts outside the lock.
 */
namespace Backtesting;

internal sealed partial class ArchiveCache : IDisposable
{
    private readonly int _maxEntries;
    private readonly int _maxConcurrentLoads;
    private readonly TimeSpan _idleTimeout;
    private readonly Func<DateTime> _clock;
    private bool _disposed;
    private int _activeLoads;

    public async Task<(BarWindow? Window, bool FromCache)> GetOrLoadAsync(
        ArchiveBarSeriesKey key, Func<CancellationToken, Task<BarWindow>> load, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A disabled archive bypasses the cache entirely and reports no window.
        if (!key.Archive.IsEnabled())
            return (null, false);

        Entry? entry;
        bool created;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var now = _clock();
            // Skips the requested key so an idle hit is refreshed rather than reloaded.
            var expired = _entries
                .Where(pair => !pair.Key.Equals(key) && now - pair.Value.LastAccessUtc > _idleTimeout)
                .ToArray();
            foreach (var pair in expired)
                Remove(pair.Key, pair.Value);

            if (_entries.TryGetValue(key, out entry))
            {
                entry.LastAccessUtc = now;
                created = false;
            }
            else
            {
                while (_entries.Count >= _maxEntries && TryEvictOldest())
                {
                }

                // If eviction cannot free a slot, the caller gets no window and nothing is loaded.
                if (_entries.Count >= _maxEntries)
                    return (null, false);

                entry = new Entry(now);
                _entries.Add(key, entry);
                created = true;
            }
        }

        if (created)
            StartLoad(key, entry, load, _cts.Token);

        // Caller cancellation only abandons this wait. FromCache is true for any caller that did
        // not create the entry, even one joining a load still running.
        var window = await entry.Completion.Task.WaitAsync(ct).ConfigureAwait(false);
        return (key.Archive.IsEnabled() ? window : null, !created);
    }

    public void Dispose()
    {
        Task[] pending;
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            pending = _entries.Values.Select(entry => entry.Completion.Task).ToArray();
            _entries.Clear();
            _activeLoads = 0;
        }

        // The token source is disposed only once every snapshotted load finishes.
        _cts.Cancel();
        Task.WhenAll(pending).ContinueWith(
            _ => _cts.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
