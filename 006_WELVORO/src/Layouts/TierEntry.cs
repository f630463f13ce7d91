/*
 * Holds one graduated tier as two CompactDecimal values, upper basis bound then rate, in declared
 * sequential order.
 */
using System.Runtime.InteropServices;

namespace Layouts;

[StructLayout(LayoutKind.Sequential)]
internal readonly struct TierEntry
{
    private readonly CompactDecimal _upToBasis;
    private readonly CompactDecimal _rate;

    public TierEntry(WELVORO.Engine.Native.NativeCommissionTier tier)
    {
        _upToBasis = CompactDecimal.FromDecimal(tier.UpToBasis);
        _rate = CompactDecimal.FromDecimal(tier.Rate);
    }
}
