/*
 * Turns one commission component into a sequentially laid-out struct that holds its basis, side
 * and rounding enums as ints, a slice of a shared tier array, and five CompactDecimal values
 * converted from its decimals. Fields are laid out in declaration order, so reordering them
 * changes the layout every consumer of a ComponentSpec array sees. _reserved is always set to
 * zero.
 */
using System.Runtime.InteropServices;

namespace Layouts;

[StructLayout(LayoutKind.Sequential)]
internal readonly struct ComponentSpec
{
    private readonly int _basis;
    private readonly int _side;
    private readonly int _rounding;
    private readonly int _tierOffset;
    private readonly int _tierCount;
    private readonly int _reserved;
    private readonly CompactDecimal _rate;
    private readonly CompactDecimal _minimum;
    private readonly CompactDecimal _maximum;
    private readonly CompactDecimal _maximumPercentNotional;
    private readonly CompactDecimal _roundingIncrement;

    /// <summary>
    /// tierOffset and tierCount locate this component's rows in the flat TierEntry array; a
    /// component without tiers gets count 0.
    /// </summary>
    public ComponentSpec(WELVORO.Engine.Native.NativeCommissionComponent component, int tierOffset, int tierCount)
    {
        _basis = (int)component.Basis;
        _side = (int)component.Side;
        _rounding = (int)component.Rounding;
        _tierOffset = tierOffset;
        _tierCount = tierCount;
        _reserved = 0;
        _rate = CompactDecimal.FromDecimal(component.Rate);
        _minimum = CompactDecimal.FromDecimal(component.Minimum);
        _maximum = CompactDecimal.FromDecimal(component.Maximum);
        _maximumPercentNotional = CompactDecimal.FromDecimal(component.MaximumPercentNotional);
        _roundingIncrement = CompactDecimal.FromDecimal(component.RoundingIncrement);
    }
}
