using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>
/// Interface for cache lookup operations across different data loaders.
/// </summary>
public interface ITickCacheLookup
{
    /// <summary>
    /// Tick counterpart of TryGetCachedBars, taking no resolution argument.
    /// </summary>
    bool TryGetCachedTicks(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        out IReadOnlyList<Tick> ticks);

    /// <summary>
    /// Same window, returning CachedTickData records instead.
    /// </summary>
    bool TryGetCachedTickData(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        out IReadOnlyList<CachedTickData> ticks);
}
