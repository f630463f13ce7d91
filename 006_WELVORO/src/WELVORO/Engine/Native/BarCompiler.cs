// Purpose: Represent deterministic compiled-bar ABI contracts through the native ABI.
// Owns: ABI-facing native bar timeframe and period alignment enums.

namespace WELVORO.Engine.Native;

public enum NativeBarTimeframeUnit
{
    Tick = 0,
    Second = 1,
    Minute = 2,
    Hour = 3,
    Day = 4,
    Week = 5,
    Month = 6
}

public enum NativeBarPeriodAlignmentMode
{
    UtcMidnight = 0,
    FixedSessionStart = 1,
    /// <summary>
    /// Values 3 and 4 are unassigned. Existing values are shared with native code, so don't
    /// renumber.
    /// </summary>
    CTraderUsDst = 2,
    CTraderTradingCalendar = 5
}
