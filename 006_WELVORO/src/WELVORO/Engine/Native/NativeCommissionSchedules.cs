// Purpose: Represent deterministic commission-schedule ABI contracts through the native ABI.
// Owns: ABI-facing commission side, basis, and rounding enums.

namespace WELVORO.Engine.Native;

/// <summary>
/// The zero members Fixed, None and Both are what a zeroed struct selects.
/// </summary>
public enum NativeCommissionBasis
{
    Fixed = 0,
    Quantity = 1,
    Lots = 2,
    Notional = 3,
    MillionNotional = 4,
    PercentNotional = 5
}

public enum NativeCommissionRounding
{
    None = 0,
    Up = 1,
    Nearest = 2
}

public enum NativeCommissionSide
{
    Both = 0,
    Buy = 1,
    Sell = 2
}
