/*
 * Immutable record grouping series items under a key, symbol, timeframe and revision number.
 */
namespace Analytics.Series;

internal sealed record SeriesGroup(
    string Key,
    string Symbol,
    string Timeframe,
    int Revision,
    IReadOnlyList<SeriesItem> Items);
