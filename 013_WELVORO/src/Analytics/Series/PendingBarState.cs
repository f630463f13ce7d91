using WELVORO.Core.Models;

namespace Analytics.Series;

/// <summary>
/// Value equality covers every field, so a differing TickCount or IsClosed alone makes snapshots
/// unequal.
/// </summary>
internal readonly record struct PendingBarState(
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
