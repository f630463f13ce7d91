using WELVORO.Core.Models;

namespace Analytics.Series;

/// <summary>
/// Value equality covers every field, so a differing TickCount or IsClosed alone makes snapshots
/// unequal.
/// </summary>
internal readonly partial record struct PendingBarState(
    Symbol Symbol,
    DateTime OpenTime,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    long Volume,
    Timeframe Timeframe,
    long TickCount,
    bool IsClosed);

internal readonly partial record struct PendingBarState
{
    /// <summary>The bar this pending state stands for.</summary>
    public Bar ToSourceBar() => new(Symbol, OpenTime, Open, High, Low, Close, Volume, Timeframe, TickCount);
}

internal readonly partial record struct PendingBarState
{
    /// <summary>The bar's open time, as the live candle aggregation names it.</summary>
    public DateTime Timestamp => OpenTime;
}
