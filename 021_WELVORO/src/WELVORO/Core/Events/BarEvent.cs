using WELVORO.Core.Models;

namespace WELVORO.Core.Events;

/// <summary>
/// Emitted by DataEngine when a new bar closes for any subscribed symbol/timeframe.
/// </summary>
public sealed record BarEvent(Bar Bar) : EngineEvent(Bar.Timestamp)
{
    /// <summary>
    /// Read through Bar on each access, so these always match the wrapped bar, even after a
    /// with-copy.
    /// </summary>
    public Symbol    Symbol    => Bar.Symbol;
    public Timeframe Timeframe => Bar.Timeframe;
}
