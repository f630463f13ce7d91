// Purpose: Represent deterministic aggregate total-margin ABI contracts through the native ABI.
// Owns: ABI-facing total-margin calculation modes.

namespace WELVORO.Engine.Native;

/// <summary>
/// Max is zero and is therefore the mode a zeroed value selects.
/// </summary>
public enum NativeTotalMarginCalculationMode
{
    Max = 0,
    Sum = 1,
    Net = 2
}
