// Purpose: Represent provider-neutral portfolio settlement through the WELVORO.Engine native ABI.
// Owns: ABI-facing provider order enums, swap calculation types, and a block of settlement values.

using System.Runtime.InteropServices;

namespace Layouts
{
    /// <summary>
    /// ValueCount comes after five doubles, at offset 40. Trailing padding brings the struct to 48
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DoubleBlock
    {
        public double First;
        public double Second;
        public double Third;
        public double Fourth;
        public double Fifth;
        public int ValueCount;
    }
}

namespace WELVORO.Engine.Native
{
    public enum NativeProviderOrderStatus
    {
        Accepted = 0,
        Filled = 1,
        Cancelled = 2,
        Expired = 3,
        Rejected = 4
    }

    /// <summary>
    /// Same numbers as NativeLiveOrderKind; keep the two in step.
    /// </summary>
    public enum NativeProviderOrderType
    {
        Market = 0,
        Limit = 1,
        Stop = 2,
        StopLimit = 3
    }

    public enum NativeSwapCalculationType
    {
        Pips = 0,
        Percentage = 1
    }
}
