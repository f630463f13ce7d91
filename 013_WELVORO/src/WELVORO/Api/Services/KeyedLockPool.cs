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
}
