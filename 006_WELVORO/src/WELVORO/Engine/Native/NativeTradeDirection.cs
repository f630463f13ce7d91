// Purpose: Represent deterministic selection outcomes through the WELVORO.Engine native ABI.
// Owns: ABI-facing trade direction enum.

namespace WELVORO.Engine.Native;

/// <summary>
/// None is zero, so a zeroed result means no direction.
/// </summary>
public enum NativeTradeDirection
{
    None = 0,
    Long = 1,
    Short = 2
}
