namespace WELVORO.Screener;

/// <summary>
/// Per-row column value lookups and indicator output lookups used during alert evaluation
/// against a single row.
/// </summary>
public interface IScreenerRowValues
{
    /// <summary>
    /// The result is nullable, so every caller must handle a missing value.
    /// </summary>
    decimal? GetColumnValue(string columnId);

    decimal? GetIndicatorValue(
        string indicatorType,
        IReadOnlyDictionary<string, double> parameters,
        string outputKey);
}
