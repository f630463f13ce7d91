using System.Collections.Concurrent;

namespace WELVORO.Api.Services;

/// <summary>
/// One semaphore per key, each admitting up to the pool's count of holders at once.
/// </summary>
internal sealed class KeyedLockPool
{
    private readonly int _count;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks;

    public KeyedLockPool(int count, IEqualityComparer<string> comparer)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        _count = count;
        _locks = new ConcurrentDictionary<string, SemaphoreSlim>(comparer);
    }

    /// <summary>Waits for a place under the key's semaphore; disposing the handle gives it back.</summary>
    public async ValueTask<IDisposable> AcquireAsync(string key, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(_count, _count));
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                semaphore.Release();
        }
    }
}
