/*
 * Produces 64-bit pseudo-random values from one 64-bit state by xor-shifting, then multiplying the
 * output. Uniform doubles and normal samples are built from those values. NormalTable computes its
 * 65536 entries once by inverting the normal CDF at each cell midpoint, and NextGaussian picks an
 * entry using the top 16 bits of a draw.
 */
using System;
using MethodImplAttribute = System.Runtime.CompilerServices.MethodImplAttribute;
using MethodImplOptions = System.Runtime.CompilerServices.MethodImplOptions;
namespace App.Memory;
/// <summary>
/// As a struct, each copy carries its own state and repeats the original's sequence from that
/// point.
/// </summary>
internal struct XorShiftRandom
{
    public ulong state;
    private const double UnitScale = 1.0 / (1UL << 53);
    public XorShiftRandom(ulong seed)
    {
        // A zero state would stay zero under the shifts, so seed 0 is replaced, and four discarded
        // draws mix the seed before use.
        state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;
        for (var i = 0; i < 4; i++)
            NextUInt64();
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ulong NextUInt64()
    {
        var x = state;
        x ^= x >> 12;
        x ^= x << 25;
        x ^= x >> 27;
        state = x;
        return x * 0x2545F4914F6CDD1DUL;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double NextDouble() => (NextUInt64() >> 11) * UnitScale;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double NextDoubleInclusive() => ((NextUInt64() >> 11) + 0.5) * UnitScale;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double NextGaussian() => NormalTable.Values[(int)(NextUInt64() >> 48)];
}
internal static class NormalTable
{
    public static readonly double[] Values = BuildTable();
    private static double[] BuildTable()
    {
        const int size = 65536;
        var table = new double[size];
        for (var i = 0; i < size; i++)
            table[i] = InverseNormalCdf((i + 0.5) / size);
        return table;
    }
    internal static double InverseNormalCdf(double p)
    {
        double[] a = { -3.969683028665376e+01, 2.209460984245205e+02, -2.759285104469687e+02,
                       1.383577518672690e+02, -3.066479806614716e+01, 2.506628277459239e+00 },
                 b = { -5.447609879822406e+01, 1.615858368580409e+02, -1.556989798598866e+02,
                        6.680131188771972e+01, -1.328068155288572e+01 },
                 c = { -7.784894002430293e-03, -3.223964580411365e-01, -2.400758277161838e+00,
                       -2.549732539343734e+00,  4.374664141464968e+00,  2.938163982698783e+00 },
                 d = { 7.784695709041462e-03, 3.224671290700398e-01, 2.445134137142996e+00, 3.754408661907416e+00 };
        if (p < 0.02425) { var lower = Math.Sqrt(-2 * Math.Log(p)); return (((((c[0]*lower+c[1])*lower+c[2])*lower+c[3])*lower+c[4])*lower+c[5]) / ((((d[0]*lower+d[1])*lower+d[2])*lower+d[3])*lower+1); }
        if (p <= 0.97575)
        {
            var q = p - 0.5; var r = q * q; return (((((a[0]*r+a[1])*r+a[2])*r+a[3])*r+a[4])*r+a[5]) * q / (((((b[0]*r+b[1])*r+b[2])*r+b[3])*r+b[4])*r+1);
        }

        {
            var upper = Math.Sqrt(-2 * Math.Log(1 - p)); return -(((((c[0]*upper+c[1])*upper+c[2])*upper+c[3])*upper+c[4])*upper+c[5]) / ((((d[0]*upper+d[1])*upper+d[2])*upper+d[3])*upper+1);
        }
    }
}
