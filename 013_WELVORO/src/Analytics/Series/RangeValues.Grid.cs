using System.Numerics;
using WELVORO.Api.Models;

namespace Analytics.Series;

internal static partial class RangeValues
{
    /// <summary>The largest 96-bit mantissa a decimal can hold.</summary>
    private static readonly BigInteger MaxDecimalMantissa = (BigInteger.One << 96) - BigInteger.One;

    /// <summary>
    /// Reports why a numeric grid cannot be used: a count of values that is not positive or does
    /// not fit a long, or grid values that do not convert exactly to the parameter's type. Null
    /// when the grid is usable.
    /// </summary>
    internal static string? ValidateRange(ParameterRange range)
    {
        var sampler = new DecimalSampler(range);
        if (!sampler.HasSupportedCount)
            return $"Parameter '{range.Name}' range produces no values or more values than can be counted.";
        if (!sampler.SupportsValues)
            return $"Parameter '{range.Name}' range values cannot all be represented exactly as {range.ParameterType}.";
        return null;
    }

    /// <summary>The number of grid values, or 0 when the count is not usable.</summary>
    internal static long CountValues(ParameterRange range)
    {
        var sampler = new DecimalSampler(range);
        return sampler.HasSupportedCount ? sampler.Count : 0L;
    }

    private static long GetCount(ParameterRange range) =>
        range.DiscreteValues is { Count: > 0 } ? GetDiscreteValues(range).Length : CountValues(range);

    private static object GetValue(ParameterRange range, long index) =>
        range.DiscreteValues is { Count: > 0 } ? GetDiscreteValues(range)[index] : new DecimalSampler(range).GetValue(index);

    /// <summary>The configured discrete values converted to the parameter's type, duplicates removed, in order.</summary>
    private static object[] GetDiscreteValues(ParameterRange range) => range.GetNormalizedDiscreteValues();

    /// <summary>
    /// Upward: the first grid index whose value is at or above the bound (strictly above when
    /// strict), or the count when there is none. Downward: the last index at or below the bound
    /// (strictly below when strict), or -1. Grid values rise with the index.
    /// </summary>
    private static long FindBoundaryIndex(ParameterRange range, Quantity bound, bool upward, bool strict)
    {
        long count = GetCount(range);
        long low = 0L, high = count;
        // Finds the first index whose value is past the bound on the upper side: at or above it
        // (or above it when strict) upward, above it (or at or above it when strict) downward.
        bool upwardInclusive = upward ? !strict : strict;
        while (low < high)
        {
            long middle = low + (high - low) / 2L;
            int comparison = Quantity.From(GetValue(range, middle)).CompareTo(bound);
            bool past = upwardInclusive ? comparison >= 0 : comparison > 0;
            if (past) high = middle;
            else low = middle + 1L;
        }
        return upward ? low : low - 1L;
    }

    /// <summary>Compares two numbers exactly; false when either is not an int, decimal or finite double.</summary>
    private static bool TryCompare(object left, object right, out int comparison)
    {
        comparison = 0;
        if (!ToUnscaled(left, out var leftValue, out var leftDivisor) || !ToUnscaled(right, out var rightValue, out var rightDivisor))
            return false;
        comparison = (leftValue * rightDivisor).CompareTo(rightValue * leftDivisor);
        return true;
    }

    /// <summary>The decimal's unscaled integer and its power-of-ten scale: 1.25m gives (125, 2).</summary>
    private static (BigInteger Unscaled, int Scale) ToUnscaled(decimal value)
    {
        int[] bits = decimal.GetBits(value);
        BigInteger unscaled = (BigInteger)(uint)bits[0] + ((BigInteger)(uint)bits[1] << 32) + ((BigInteger)(uint)bits[2] << 64);
        return ((bits[3] & int.MinValue) != 0 ? -unscaled : unscaled, (bits[3] >> 16) & 0xff);
    }

    /// <summary>Ceiling of numerator/denominator for a positive denominator.</summary>
    private static BigInteger CeilingDivide(BigInteger numerator, BigInteger denominator)
    {
        BigInteger quotient = BigInteger.DivRem(numerator, denominator, out BigInteger remainder);
        return remainder.Sign > 0 ? quotient + BigInteger.One : quotient;
    }

    /// <summary>numerator/denominator for non-negative operands, rounded half to even as double conversion rounds.</summary>
    private static BigInteger RoundDivide(BigInteger numerator, BigInteger denominator)
    {
        BigInteger quotient = BigInteger.DivRem(numerator, denominator, out BigInteger remainder);
        int half = (remainder * 2).CompareTo(denominator);
        return half > 0 || half == 0 && !quotient.IsEven ? quotient + BigInteger.One : quotient;
    }

    /// <summary>The e with 2^e &lt;= magnitude/scale &lt; 2^(e+1), for a positive magnitude.</summary>
    private static int GetBinaryExponent(BigInteger magnitude, BigInteger scale)
    {
        int exponent = (int)(magnitude.GetBitLength() - scale.GetBitLength());
        bool below = exponent >= 0 ? magnitude < scale << exponent : magnitude << -exponent < scale;
        return below ? exponent - 1 : exponent;
    }

    private sealed partial class DecimalSampler
    {
        internal bool HasSupportedCount => countInRange;

        internal long Count => valueCount;

        internal bool SupportsValues => supportsDouble && supportsDecimal;

        /// <summary>The 53-bit mantissa of magnitude/scale at the given binary exponent, rounded.</summary>
        private BigInteger GetMantissa(BigInteger magnitude, int binaryExponent)
        {
            int shift = 52 - binaryExponent;
            return shift >= 0 ? RoundDivide(magnitude << shift, scale) : RoundDivide(magnitude, scale << -shift);
        }
    }

    /// <summary>An exact rational number, used to compare and average grid values of any numeric type.</summary>
    private readonly struct Quantity : IComparable<Quantity>, IComparable
    {
        private readonly BigInteger numerator;
        private readonly BigInteger denominator;

        private Quantity(BigInteger numerator, BigInteger denominator)
        {
            if (denominator.Sign < 0)
            {
                numerator = -numerator;
                denominator = -denominator;
            }
            this.numerator = numerator;
            this.denominator = denominator.IsZero ? BigInteger.One : denominator;
        }

        internal static Quantity From(decimal value)
        {
            var (unscaled, scale) = ToUnscaled(value);
            return new Quantity(unscaled, BigInteger.Pow(10, scale));
        }

        internal static Quantity From(int value) => new(value, BigInteger.One);

        /// <summary>Any int, long, decimal or finite double; other values throw.</summary>
        internal static Quantity From(object value)
        {
            if (value is long longValue) return new Quantity(longValue, BigInteger.One);
            if (!ToUnscaled(value, out var unscaled, out var divisor))
                throw new ArgumentException($"'{value}' is not a number.", nameof(value));
            return new Quantity(unscaled, divisor);
        }

        internal static Quantity Min(Quantity left, Quantity right) => left.CompareTo(right) <= 0 ? left : right;

        internal static Quantity Max(Quantity left, Quantity right) => left.CompareTo(right) >= 0 ? left : right;

        public static Quantity operator +(Quantity left, Quantity right) =>
            new(left.numerator * right.denominator + right.numerator * left.denominator, left.denominator * right.denominator);

        public static Quantity operator -(Quantity left, Quantity right) =>
            new(left.numerator * right.denominator - right.numerator * left.denominator, left.denominator * right.denominator);

        public static Quantity operator *(Quantity left, Quantity right) =>
            new(left.numerator * right.numerator, left.denominator * right.denominator);

        public static Quantity operator /(Quantity left, int right) => new(left.numerator, left.denominator * right);

        public int CompareTo(Quantity other) => (numerator * other.denominator).CompareTo(other.numerator * denominator);

        public int CompareTo(object? obj) => obj is Quantity other ? CompareTo(other) : 1;
    }

    private sealed class RangeHolder
    {
        public ParameterRange Range = null!;

        public Quantity ToQuantity(object value) => Quantity.From(value);
    }

    /// <summary>The span from Lower to Upper widened by Margin on each side.</summary>
    private sealed class RangeBounds
    {
        public Quantity Lower;
        public Quantity Upper;
        public Quantity Margin;

        public bool Contains(object value)
        {
            if (!ToUnscaled(value, out _, out _) && value is not long) return false;
            var quantity = Quantity.From(value);
            return quantity.CompareTo(Lower - Margin) >= 0 && quantity.CompareTo(Upper + Margin) <= 0;
        }
    }
}
