using Layouts;

namespace WELVORO.Engine.Native;

/// <summary>Timestamped equity observation accepted across the native abstraction boundary.</summary>
public readonly struct NativeEquityObservation
{
    private readonly long ticks;
    private readonly CompactDecimal equity;

    /// <summary>
    /// Creates a native equity observation without taking ownership of external resources.
    /// </summary>
    public NativeEquityObservation(long ticks, decimal equity)
    {
        // Ticks are stored as given, with no sign or range check.
        this.ticks = ticks;
        // Equity is held as CompactDecimal rather than decimal.
        this.equity = CompactDecimal.FromDecimal(equity);
    }
}
