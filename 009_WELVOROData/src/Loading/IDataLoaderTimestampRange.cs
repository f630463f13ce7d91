using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>
/// Resolves the retained timestamp interval for a stored series.
/// </summary>
public interface IDataLoaderTimestampRange
{
    /// <summary>Looks up the retained span of a stored series without loading market bars.</summary>
    /// <param name="symbol">Symbol whose retained span should be found.</param>
    /// <param name="timeframe">Timeframe that identifies the stored series.</param>
    /// <param name="range">First and last retained UTC timestamps when a non-empty series exists.</param>
    /// <returns>
    /// <see langword="true"/> when a stored data file with at least one valid record for the
    /// requested symbol and timeframe exists; otherwise <see langword="false"/>.
    /// </returns>
    bool TryGetRecordedTimestampRange(
        Symbol symbol,
        Timeframe timeframe,
        out (DateTime? FirstTimestamp, DateTime? LastTimestamp) range);
}
