/*
 * Holds a decimal as the four int words that decimal.GetBits returns, and rebuilds it from them.
 * FromDecimal is the only way in and ToDecimal the way out.
 */
using global::System;

namespace Layouts;

internal readonly struct CompactDecimal
{
    private readonly int lo;

    private readonly int mid;

    private readonly int hi;

    private readonly int flags;

    private CompactDecimal(decimal value)
    {
        Span<int> span = stackalloc int[4];
        decimal.GetBits(value, span);
        this.lo = span[0];
        this.mid = span[1];
        this.hi = span[2];
        this.flags = span[3];
    }

    public static CompactDecimal FromDecimal(decimal value)
    {
        return new CompactDecimal(value);
    }

    public decimal ToDecimal()
    {
        // The top bit of the flags word is the sign.
        bool flag = (this.flags & int.MinValue) != 0;
        byte scale = (byte)((this.flags >> 16) & 0x7F);
        return new decimal(this.lo, this.mid, this.hi, flag, scale);
    }
}
