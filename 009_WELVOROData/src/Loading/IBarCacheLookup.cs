using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>
/// Interface for cache lookup operations across different data loaders.
/// </summary>
public interface IBarCacheLookup
{
    /// <summary>
    /// Attempts to retrieve cached bar data for the specified parameters.
    /// </summary>
    /// <param name="symbol">The trading symbol.</param>
    /// <param name="startDate">Start of the requested time period (inclusive).</param>
    /// <param name="endDate">End of the requested time period (inclusive).</param>
    /// <param name="resolution">The desired time resolution/timeframe.</param>
    /// <param name="bars">The cached bars if found, empty collection if not found.</param>
    /// <returns>True if cached data was found and returned, false otherwise.</returns>
    bool TryGetCachedBars(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        Timeframe resolution,
        out IReadOnlyList<Bar> bars);
}
