namespace WELVORO.CTrader.Writers;

/// <summary>
/// Represents a daily OHLC bar.
/// </summary>
/// <param name="Date">The day this bar represents.</param>
/// <param name="Open">Opening price.</param>
/// <param name="High">Highest price during the day.</param>
/// <param name="Low">Lowest price during the day.</param>
/// <param name="Close">Closing price.</param>
/// <param name="Volume">Total volume for the day.</param>
public readonly record struct DailyBar(
    DateTime Date,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    long Volume);
