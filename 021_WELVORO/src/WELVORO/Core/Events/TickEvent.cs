using WELVORO.Core.Models;

namespace WELVORO.Core.Events;

/// <summary>Single-tick market data event. Used by FeedSimulator in replay mode.</summary>
public sealed record TickEvent(Tick Tick) : EngineEvent(Tick.Timestamp)
{
    /// <summary>
    /// Derived from Tick on each read, so it never disagrees with the wrapped tick.
    /// </summary>
    public Symbol Symbol => Tick.Symbol;
}
