using System.Collections.Generic;

namespace WELVORO.Engine.Native;

/// <summary>Trade entry and optional exit timestamp accepted across the native boundary.</summary>
public readonly struct NativeTradeObservation
{
    private readonly long entryTicks;
    private readonly long exitTicks;
    private readonly int hasExit;
    private readonly int reserved;

    /// <summary>
    /// Creates a native trade timing observation without transferring resource ownership.
    /// </summary>
    public NativeTradeObservation(long entryTicks, long? exitTicks)
    {
        this.entryTicks = entryTicks;
        // With no exit, exitTicks becomes 0; hasExit separates an open trade from one exiting at
        // tick 0.
        this.exitTicks = exitTicks.GetValueOrDefault();
        hasExit = exitTicks.HasValue ? 1 : 0;
        // Reserved is always zero.
        reserved = 0;
    }
}
