using WELVORO.Core.Models;

namespace WELVORO.Screener.Data;

/// <summary>
/// Optional batch capability for a history source: fetches the recent bars of several
/// timeframes for a symbol in one call.
/// </summary>
public interface IScreenerBatchHistoryDataSource
{
    /// <summary>
    /// Requests map each Timeframe to an int, and the result is keyed by Timeframe in the same way.
    /// </summary>
    Task<IReadOnlyDictionary<Timeframe, IReadOnlyList<Bar>>> GetRecentBarsBatchAsync(
        Symbol symbol,
        IReadOnlyDictionary<Timeframe, int> requests,
        CancellationToken cancellationToken);
}
