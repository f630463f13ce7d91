using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>Per-range counterpart to <see cref="ITickReplayDataLoader"/> for cached tick data.</summary>
public interface ITickReplayCacheLookup
{
    /// <summary>Populates tick data from an already-prepared cache for one replay request.</summary>
    /// <param name="symbol">Broker-normalized tradable instrument.</param>
    /// <param name="startDate">Inclusive UTC replay start.</param>
    /// <param name="endDate">Inclusive UTC replay end.</param>
    /// <param name="ticks">Cached tick data, or an empty sequence when unavailable.</param>
    /// <returns><see langword="true"/> when this request has compatible prepared cache coverage; otherwise <see langword="false"/>.</returns>
    bool TryGetCachedTickDataForReplay(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        out IReadOnlyList<CachedTickData> ticks);
}
