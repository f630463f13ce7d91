using WELVORO.Core.Models;

namespace WELVORO.Core.Events;

/// <summary>
/// Emitted by DataEngine specifically for the strategy's primary signal symbol/timeframe.
/// For backtesting MNQ: fires on every M5 bar close as the strategy heartbeat.
/// Other strategies fire on H1, daily, etc.
/// Separate from BarEvent so the signal heartbeat is unambiguous — strategies
/// subscribe to SignalBarEvent for evaluation and BarEvent for contextual data.
/// </summary>
public sealed record SignalBarEvent(Bar Bar) : EngineEvent(Bar.Timestamp)
{
    /// <summary>
    /// Computed from Bar rather than stored, so a copy made with a different Bar cannot carry a
    /// stale symbol or timeframe.
    /// </summary>
    public Symbol    Symbol    => Bar.Symbol;
    public Timeframe Timeframe => Bar.Timeframe;
}
