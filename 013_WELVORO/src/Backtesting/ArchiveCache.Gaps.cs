namespace Backtesting;

/// <summary>
/// ArchiveCache's construction, its entries and their loads. At most maxEntries windows are held; a load
/// beyond maxConcurrentLoads running at once is not started and its caller gets no window.
/// </summary>
internal sealed partial class ArchiveCache
{
    private readonly object _gate = new();
    private readonly Dictionary<ArchiveBarSeriesKey, Entry> _entries = new();
    private readonly CancellationTokenSource _cts = new();

    public ArchiveCache(int maxEntries, int maxConcurrentLoads, TimeSpan? idleTimeout, Func<DateTime>? clock)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntries);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxConcurrentLoads);
        _maxEntries = maxEntries;
        _maxConcurrentLoads = maxConcurrentLoads;
        _idleTimeout = idleTimeout ?? TimeSpan.FromMinutes(10);
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    private sealed class Entry(DateTime createdUtc)
    {
        public DateTime LastAccessUtc { get; set; } = createdUtc;
        public TaskCompletionSource<BarWindow?> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    // Called under _gate. A load still running keeps going for the callers that wait on it.
    private void Remove(ArchiveBarSeriesKey key, Entry entry)
    {
        if (_entries.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
            _entries.Remove(key);
    }

    // Called under _gate: drops the least recently used entry whose load has finished.
    private bool TryEvictOldest()
    {
        var oldest = _entries
            .Where(pair => pair.Value.Completion.Task.IsCompleted)
            .OrderBy(pair => pair.Value.LastAccessUtc)
            .FirstOrDefault();
        if (oldest.Value is null)
            return false;
        Remove(oldest.Key, oldest.Value);
        return true;
    }

    private void StartLoad(ArchiveBarSeriesKey key, Entry entry, Func<CancellationToken, Task<BarWindow>> load, CancellationToken token)
    {
        lock (_gate)
        {
            if (_activeLoads >= _maxConcurrentLoads)
            {
                Remove(key, entry);
                entry.Completion.TrySetResult(null);
                return;
            }
            _activeLoads++;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                entry.Completion.TrySetResult(await load(token).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                // A failed or cancelled load is not kept, so the next caller loads again.
                lock (_gate)
                    Remove(key, entry);
                if (ex is OperationCanceledException)
                    entry.Completion.TrySetCanceled(token);
                else
                    entry.Completion.TrySetException(ex);
            }
            finally
            {
                lock (_gate)
                {
                    if (!_disposed)
                        _activeLoads--;
                }
            }
        }, CancellationToken.None);
    }
}

/// <summary>The bar archive that a series key reads: the key's source, enabled when it names one.</summary>
internal readonly record struct BarSeriesArchive(string Source)
{
    public bool IsEnabled() => !string.IsNullOrWhiteSpace(Source);
}

internal static class ArchiveBarSeriesKeyExtensions
{
    extension(ArchiveBarSeriesKey key)
    {
        /// <summary>The archive of the key's source.</summary>
        public BarSeriesArchive Archive => new(key.Source);
    }
}
