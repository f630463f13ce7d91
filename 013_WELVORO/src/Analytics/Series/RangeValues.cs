/*
 * Maps a numeric parameter range onto indexed values and back. DecimalSampler holds min, step and
 * max as BigIntegers at one shared decimal scale, so the value at any index is computed exactly as
 * start plus step times index and only then converted to the parameter's double, decimal, integer
 * or boolean type. Its constructor also checks, once, whether the range's values convert to
 * distinct doubles or to unrounded decimals. The static methods use GetValue and GetCount to
 * binary-search indexes, choose a window around required values and pick evenly spaced indexes
 * inside it, find the first usable value, and find neighbors, scanning discrete value lists
 * linearly instead.
 */
using System.Numerics;
using WELVORO.Api.Models;

namespace Analytics.Series;

internal static partial class RangeValues
{
    private sealed partial class DecimalSampler
    {
        /// <summary>
        /// Minimum, step and scale at outputScale decimal places: the value at index i is
        /// (unscaledStart + unscaledStep * i) / scale.
        /// </summary>
        private readonly BigInteger unscaledStart;
        private readonly BigInteger unscaledStep;
        private readonly BigInteger scale;
        private readonly string parameterType;
        private readonly int outputScale;
        private readonly int valueScale;
        private readonly decimal startValue;
        private readonly decimal stepValue;
        private readonly long valueCount;
        /// <summary>
        /// False when the computed count is zero, negative or larger than a long; the constructor
        /// then returns before setting valueCount or either support flag.
        /// </summary>
        private readonly bool countInRange;
        private readonly bool supportsDouble;
        private readonly bool supportsDecimal;

        internal DecimalSampler(ParameterRange range)
        {
            parameterType = range.ParameterType;
            startValue = range.Min!.Value;
            stepValue = range.Step;
            (BigInteger unscaledMinimum, int minimumScale) = ToUnscaled(startValue);
            (BigInteger unscaledMaximum, int maximumScale) = ToUnscaled(range.Max!.Value);
            (BigInteger unscaledStepValue, int stepScale) = ToUnscaled(stepValue);
            // valueScale covers min and step, the only inputs to generated values; outputScale
            // also covers max so it can be compared at the same scale. Example: min 0, step 0.5,
            // max 1.05 give scales 0, 1 and 2, so valueScale 1, outputScale 2, scale 100, start 0
            // and step 50.
            valueScale = Math.Max(minimumScale, stepScale);
            outputScale = Math.Max(valueScale, maximumScale);
            scale = BigInteger.Pow(10, outputScale);
            unscaledStart = unscaledMinimum * BigInteger.Pow(10, outputScale - minimumScale);
            unscaledStep = unscaledStepValue * BigInteger.Pow(10, outputScale - stepScale);
            // BigInteger division truncates, so a max between steps is not reached: start 0, step
            // 50 and max 105 give 105 / 50 + 1 = 3 values, namely 0, 0.5 and 1.0.
            BigInteger count = (unscaledMaximum * BigInteger.Pow(10, outputScale - maximumScale) - unscaledStart) / unscaledStep + BigInteger.One;
            countInRange = count > 0 && count <= long.MaxValue;
            if (!HasSupportedCount)
                return;

            valueCount = (long)count;
            // Splits the indexes into a negative run and a positive run, skipping zero. Example:
            // start -5, step 2 give negativeCount 3 (-5, -3, -1) and firstPositive 5 / 2 + 1 = 3;
            // start -4 gives negativeCount 2 and firstPositive 3, with index 2 holding zero.
            long negativeCount = unscaledStart < 0
                ? (long)BigInteger.Min(count, CeilingDivide(-unscaledStart, unscaledStep))
                : 0L;
            long firstPositive = unscaledStart > 0
                ? 0L
                : (long)BigInteger.Min(count, -unscaledStart / unscaledStep + BigInteger.One);
            // Negative values are checked by magnitude, starting from the negative value nearest
            // zero, negated, and growing by the step, so each run passed to a checker rises.
            // Because && binds tighter than ||, types other than double skip the check.
            supportsDouble = parameterType != Localization.Messages.DoubleTypeName()
                || (negativeCount == 0L || IsExactDouble(-(unscaledStart + unscaledStep * (negativeCount - 1L)), negativeCount))
                && (firstPositive == valueCount || IsExactDouble(unscaledStart + unscaledStep * firstPositive, valueCount - firstPositive));
            supportsDecimal = parameterType != Localization.Messages.DecimalTypeName()
                || (negativeCount == 0L || IsExactDecimal(-(unscaledStart + unscaledStep * (negativeCount - 1L)), negativeCount))
                && (firstPositive == valueCount || IsExactDecimal(unscaledStart + unscaledStep * firstPositive, valueCount - firstPositive));
        }

        /// <summary>
        /// Exact BigInteger arithmetic first, then conversion to the parameter type, so no rounding
        /// builds up across indexes.
        /// </summary>
        internal object GetValue(long index)
        {
            if (index < 0 || index >= Count)
                throw new ArgumentOutOfRangeException(Localization.Messages.IndexArgumentName());

            BigInteger unscaled = unscaledStart + unscaledStep * index;
            if (parameterType == Localization.Messages.DoubleTypeName())
            {
                // Zero has no binary exponent, so it is built from the decimal inputs instead,
                // which give zero here.
                if (unscaled.IsZero)
                    return (double)(startValue + stepValue * index);

                BigInteger magnitude = BigInteger.Abs(unscaled);
                // The magnitude becomes a 53-bit mantissa at the exponent GetBinaryExponent
                // reports and is scaled by 2^(exponent - 52); the sign is restored afterwards.
                int binaryExponent = GetBinaryExponent(magnitude, scale);
                double doubleValue = Math.ScaleB((double)GetMantissa(magnitude, binaryExponent), binaryExponent - 52);
                return unscaled.Sign < 0 ? -doubleValue : doubleValue;
            }

            decimal decimalValue;
            if (unscaled.IsZero)
            {
                decimalValue = startValue + stepValue * index;
            }
            else
            {
                // Each generated value is a multiple of 10^(outputScale - valueScale), so this
                // division drops only zeros. Example: min 0.5, step 0.25 give unscaled 125 at
                // index 3 and powerOfTen 2, so 1.25.
                BigInteger mantissa = BigInteger.Abs(unscaled) / BigInteger.Pow(10, outputScale - valueScale);
                int powerOfTen = valueScale;
                // Digits beyond what the decimal mantissa holds are cut by truncation, lowering
                // the scale by one per digit; IsExactDecimal tells whether any cut digit can be
                // nonzero.
                while (mantissa > MaxDecimalMantissa)
                {
                    mantissa /= 10;
                    --powerOfTen;
                }
                decimalValue = new(
                    (int)(uint)(mantissa & uint.MaxValue),
                    (int)(uint)(mantissa >> 32 & uint.MaxValue),
                    (int)(uint)(mantissa >> 64),
                    unscaled.Sign < 0,
                    (byte)powerOfTen);
            }

            string normalizedParameterType = parameterType;
            // decimal.ToInt32 truncates a fraction and throws OverflowException outside the int
            // range; booleans are true only for exactly 1, and other types keep the decimal.
            if (normalizedParameterType == Localization.Messages.IntegerTypeName())
            {
                return decimal.ToInt32(decimalValue);
            }
            if (normalizedParameterType == Localization.Messages.BooleanTypeName())
            {
                return decimalValue == decimal.One;
            }
            return decimalValue;
        }

        /// <summary>
        /// For a rising run of count magnitudes from firstValue, checks that each value needing d
        /// trailing digits dropped to fit under MaxDecimalMantissa has zeros there. Each d from 0
        /// to outputScale covers the next block of values up to MaxDecimalMantissa * 10^d; values
        /// still uncovered at the end make the result false.
        /// </summary>
        private bool IsExactDecimal(BigInteger firstValue, long count)
        {
            long nextIndex = 0L;
            BigInteger powerOfTen = BigInteger.One;
            for (int digits = 0; digits <= outputScale; ++digits)
            {
                if (nextIndex >= count)
                    break;
                if (MaxDecimalMantissa * powerOfTen >= firstValue)
                {
                    BigInteger lastIndex = BigInteger.Min(count - 1L, (MaxDecimalMantissa * powerOfTen - firstValue) / unscaledStep);
                    if (lastIndex >= nextIndex)
                    {
                        // A step not divisible by 10^d makes neighbors differ in those digits, so
                        // a block of two or more values cannot all be multiples; a single value
                        // only needs its own digits checked.
                        if (unscaledStep % powerOfTen != 0 && lastIndex > nextIndex)
                            return false;
                        if ((firstValue + unscaledStep * nextIndex) % powerOfTen != 0)
                            return false;
                        nextIndex = (long)lastIndex + 1L;
                    }
                }
                powerOfTen *= 10;
            }
            return nextIndex == count;
        }

        /// <summary>
        /// Walks a rising run of count magnitudes one binary exponent band at a time and returns
        /// true only if each value rounds to a double different from the one before.
        /// </summary>
        private bool IsExactDouble(BigInteger firstValue, long count)
        {
            long index = 0L;
            double? doubleValue = null;
            while (index < count)
            {
                BigInteger value = firstValue + unscaledStep * index;
                int binaryExponent = GetBinaryExponent(value, scale);
                int nextExponent = binaryExponent + 1;
                // The gap to 2^(exponent + 1) and the stride are both shifted for negative
                // exponents so the arithmetic stays integral; indexes count from firstValue, so
                // lastIndex is the last index still below that power of two.
                BigInteger distance = nextExponent >= 0
                    ? (scale << nextExponent) - firstValue
                    : scale - (firstValue << -nextExponent);
                BigInteger stride = nextExponent >= 0 ? unscaledStep : unscaledStep << -nextExponent;
                long lastIndex = (long)BigInteger.Min(count - 1L, CeilingDivide(distance, stride) - BigInteger.One);
                // numerator / denominator is the value times 2^(52 - exponent) and increment is
                // the step in those mantissa units; RoundDivide gives the band's first and last
                // mantissas.
                int bitShift = 52 - binaryExponent;
                BigInteger numerator = bitShift >= 0 ? value << bitShift : value;
                BigInteger increment = bitShift >= 0 ? unscaledStep << bitShift : unscaledStep;
                BigInteger denominator = bitShift >= 0 ? scale : scale << -bitShift;
                BigInteger firstMantissa = RoundDivide(numerator, denominator);
                BigInteger lastMantissa = RoundDivide(numerator + increment * (lastIndex - index), denominator);

                // The band's first double must differ from the previous band's last double.
                if (doubleValue == Math.ScaleB((double)firstMantissa, binaryExponent - 52))
                    return false;

                // A step below one unit moves the rounded mantissa by zero or one each time, so
                // values stay distinct only when the total rise equals the number of steps.
                int comparison = increment.CompareTo(denominator);
                if (comparison < 0 && lastMantissa - firstMantissa != lastIndex - index)
                    return false;
                // With a step of exactly one unit and a value on a half-unit tie, every value in
                // the band is a tie, so bands of three or more are rejected and a pair only when
                // both round alike.
                if (comparison == 0 && lastIndex > index && numerator % denominator * 2 == denominator)
                {
                    if (lastIndex - index >= 2L)
                        return false;
                    if (firstMantissa == lastMantissa)
                        return false;
                }

                doubleValue = Math.ScaleB((double)lastMantissa, binaryExponent - 52);
                index = lastIndex + 1L;
            }
            return true;
        }
    }

    /// <summary>
    /// Picks at least two and at most selectionSize indexes spread evenly over firstIndex to
    /// lastIndex, rounding half up; both ends are included when more than one is taken, and no
    /// index repeats. Example: indexes 0 to 5 with size 4 round 5/3, 10/3 and 15/3 to give 0, 2, 3
    /// and 5.
    /// </summary>
    private static List<object> SampleValues(
        ParameterRange range,
        int selectionSize,
        long firstIndex,
        long lastIndex)
    {
        long availableCount = lastIndex - firstIndex + 1L;
        int requestedSize = (int)Math.Min(availableCount, Math.Max(2, selectionSize));
        var values = new List<object>(requestedSize);
        for (int position = 0; position < requestedSize; position++)
        {
            long index = firstIndex;
            if (requestedSize > 1)
            {
                // BigInteger keeps position * (availableCount - 1) from overflowing long over wide
                // ranges.
                BigInteger product = (BigInteger)position * (availableCount - 1L);
                BigInteger quotient = BigInteger.DivRem(
                    product,
                    requestedSize - 1,
                    out BigInteger remainder);
                if (remainder * 2 >= requestedSize - 1)
                {
                    quotient += BigInteger.One;
                }
                index += (long)quotient;
            }
            values.Add(GetValue(range, index));
        }

        return values;
    }

    /// <summary>
    /// selectionSize is a fraction of the range width, while maximumValueCount caps how many values
    /// come back; null means no required values or no index inside the window.
    /// </summary>
    internal static List<object>? SampleValues(
        ParameterRange range,
        IReadOnlyList<object> requiredValues,
        decimal selectionSize,
        int maximumValueCount)
    {
        var holder = new RangeHolder { Range = range };
        if (requiredValues.Count == 0)
            return null;
        List<Quantity> requiredQuantities = requiredValues.Select(holder.ToQuantity).ToList();
        Quantity ratio = Quantity.From(selectionSize);

        List<object>? discreteValues = range.DiscreteValues;
        // Discrete ranges keep the defined values bounds accepts, built from the lowest and
        // highest required values with their spread times the ratio as margin; if none pass, all
        // defined values return.
        if (discreteValues != null && discreteValues.Count > 0)
        {
            var bounds = new RangeBounds();
            bounds.Lower = requiredQuantities.Min();
            bounds.Upper = requiredQuantities.Max();
            bounds.Margin = (bounds.Upper - bounds.Lower) * ratio;
            object[] definedValues = GetDiscreteValues(range);
            List<object> nearbyValues = definedValues.Where(bounds.Contains).ToList();
            return nearbyValues.Count > 0 ? nearbyValues : definedValues.ToList();
        }

        long valueCount = GetCount(range);
        // Continuous ranges center a window of span * ratio on the mean of the required values and
        // clip it to the range, whose ends also consider the first and last generated values.
        Quantity mean = requiredQuantities.Aggregate(Quantity.From(0), (total, value) => total + value) / requiredQuantities.Count;
        Quantity span = Quantity.From(range.Max!.Value) - Quantity.From(range.Min!.Value);
        Quantity halfWidth = span * ratio / 2;
        Quantity lowest = Quantity.Min(Quantity.From(range.Min!.Value), Quantity.From(GetValue(range, 0L)));
        Quantity highest = Quantity.Max(Quantity.From(range.Max!.Value), Quantity.From(GetValue(range, valueCount - 1L)));
        Quantity lower = Quantity.Max(lowest, mean - halfWidth);
        Quantity upper = Quantity.Min(highest, mean + halfWidth);
        // A window under a tenth of the span falls back to the whole range. Example: min 0, max
        // 100, mean 90: ratio 0.5 keeps 65 to 100, while ratio 0.05 gives width 5 and so uses 0 to
        // 100.
        if ((upper - lower).CompareTo(span / 10) < 0)
        {
            lower = lowest;
            upper = highest;
        }

        long requiredMinimumIndex = FindBoundaryIndex(range, lower, true, false);
        long requiredMaximumIndex = FindBoundaryIndex(range, upper, false, false);
        if (requiredMinimumIndex >= valueCount || requiredMaximumIndex < requiredMinimumIndex)
            return null;
        return SampleValues(range, maximumValueCount, requiredMinimumIndex, requiredMaximumIndex);
    }

    /// <summary>
    /// Nearest index for integer and decimal ranges without discrete values. The search finds the
    /// first index not below value, relying on values rising with index; if that value is above
    /// value, the nearer of it and the previous one wins, ties going lower. Example: values 0, 0.5,
    /// 1 and value 0.25 land on index 1 and return 0.
    /// </summary>
    internal static long FindIndex(ParameterRange range, decimal value)
    {
        string parameterType = range.ParameterType;
        if (parameterType != Localization.Messages.IntegerTypeName() && parameterType != Localization.Messages.DecimalTypeName()
            || range.DiscreteValues is { Count: > 0 })
            throw new ArgumentException(Localization.Messages.DecimalLookupUnsupported(), Localization.Messages.RangeArgumentName());

        long minimum = 0, maximum = GetCount(range) - 1L, middle;
        while (minimum < maximum)
        {
            middle = minimum + (maximum - minimum) / 2L;
            if (Convert.ToDecimal(GetValue(range, middle)) < value)
                minimum = middle + 1L;
            else
                maximum = middle;
        }
        decimal currentValue = Convert.ToDecimal(GetValue(range, minimum));
        if (currentValue <= value || minimum == 0)
            return minimum;
        decimal previousValue = Convert.ToDecimal(GetValue(range, minimum - 1L));
        return value - previousValue <= currentValue - value
            ? minimum - 1L
            : minimum;
    }

    /// <summary>
    /// Same nearest-index search for double ranges; a value above the last element still returns
    /// the last index, because value - previousValue then exceeds the negative currentValue -
    /// value.
    /// </summary>
    internal static long FindIndex(ParameterRange range, double value)
    {
        if (range.ParameterType != Localization.Messages.DoubleTypeName() || range.DiscreteValues is { Count: > 0 })
            throw new ArgumentException(Localization.Messages.DoubleLookupUnsupported(), Localization.Messages.RangeArgumentName());
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(Localization.Messages.ValueArgumentName());

        long minimum = 0, maximum = GetCount(range) - 1L, middle;
        while (minimum < maximum)
        {
            middle = minimum + (maximum - minimum) / 2L;
            if ((double)GetValue(range, middle) < value)
                minimum = middle + 1L;
            else
                maximum = middle;
        }
        double currentValue = (double)GetValue(range, minimum);
        if (currentValue == value || minimum == 0)
            return minimum;
        double previousValue = (double)GetValue(range, minimum - 1L);
        return value - previousValue <= currentValue - value
            ? minimum - 1L
            : minimum;
    }

    /// <summary>
    /// Gives the first generated value, or the smallest discrete value by TryCompare, counting only
    /// decimals, ints and finite doubles; among equal discrete values the first found stays.
    /// </summary>
    internal static bool TryGetValue(ParameterRange range, out object? value)
    {
        value = null;
        List<object>? discreteValues = range.DiscreteValues;
        if (discreteValues == null || discreteValues.Count <= 0)
        {
            object firstValue = GetValue(range, 0L);
            if (!ToUnscaled(firstValue, out _, out _))
                return false;
            value = firstValue;
            return true;
        }

        object[] definedValues = GetDiscreteValues(range);
        for (int position = 0; position < definedValues.Length; position++)
        {
            object candidate = definedValues[position];
            if (!ToUnscaled(candidate, out _, out _))
                continue;
            if (value == null || TryCompare(candidate, value, out int comparison) && comparison < 0)
                value = candidate;
        }

        return value != null;
    }

    /// <summary>
    /// Writes a decimal, int or finite double as the exact fraction unscaledValue / unscaleDivisor;
    /// other types, infinities and NaN return false with 0 and 1 left in place.
    /// </summary>
    private static bool ToUnscaled(
        object value,
        out BigInteger unscaledValue,
        out BigInteger unscaleDivisor)
    {
        unscaledValue = BigInteger.Zero;
        unscaleDivisor = BigInteger.One;
        switch (value)
        {
            case decimal decimalValue:
                {
                    // A decimal holds a 96-bit integer in three words, its sign in the flags
                    // word's top bit and its power-of-ten scale in bits 16 to 23. Example: 1.25m
                    // gives 125 / 100.
                    int[] decimalBits = decimal.GetBits(decimalValue);
                    unscaledValue = (BigInteger)(uint)decimalBits[0]
                        + ((BigInteger)(uint)decimalBits[1] << 32)
                        + ((BigInteger)(uint)decimalBits[2] << 64);
                    if ((decimalBits[3] & int.MinValue) != 0)
                    {
                        unscaledValue = -unscaledValue;
                    }

                    unscaleDivisor = BigInteger.Pow(10, (decimalBits[3] >> 16) & 0xff);
                    break;
                }

            case int intValue:
                {
                    unscaledValue = intValue;
                    unscaleDivisor = BigInteger.One;
                    break;
                }

            case double doubleValue:
                {
                    if (!double.IsFinite(doubleValue))
                    {
                        return false;
                    }

                    ulong doubleBits = BitConverter.DoubleToUInt64Bits(doubleValue);
                    // The value is mantissa times 2^(exponent - 1075), 1023 bias plus 52 fraction
                    // bits; normal numbers add the implicit bit, subnormals use 2^-1074. Example:
                    // 0.75 has exponent 1022 and fraction 2^51, giving 3 * 2^51 / 2^53.
                    int binaryExponent = (int)((doubleBits >> 52) & 0x7ff);
                    unscaledValue = doubleBits & 0xfffffffffffffUL;
                    if (binaryExponent != 0)
                    {
                        unscaledValue += BigInteger.One << 52;
                    }

                    int scale = binaryExponent == 0 ? -1074 : binaryExponent - 1075;
                    if (scale < 0)
                    {
                        unscaleDivisor = BigInteger.One << -scale;
                    }
                    else
                    {
                        unscaleDivisor = BigInteger.One;
                        unscaledValue <<= scale;
                    }

                    // The sign bit is applied last; negative zero yields zero.
                    if (doubleBits >> 63 != 0UL)
                    {
                        unscaledValue = -unscaledValue;
                    }

                    break;
                }

            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Finds the value next to value on the upward or downward side, value itself included unless
    /// strict. Generated ranges use FindBoundaryIndex and fail outside 0 to count - 1; discrete
    /// ranges scan every comparable defined value.
    /// </summary>
    private static bool TryGetNeighbor(
        ParameterRange range,
        object value,
        bool strict,
        bool upward,
        out object? neighbor)
    {
        neighbor = null;
        List<object>? discreteValues = range.DiscreteValues;
        if (discreteValues == null || discreteValues.Count <= 0)
        {
            if (!ToUnscaled(value, out _, out _))
                return false;
            long valueCount = GetCount(range);
            long index = FindBoundaryIndex(range, Quantity.From(value), upward, strict);
            if (index < 0L || index >= valueCount)
                return false;
            neighbor = GetValue(range, index);
            return true;
        }

        object[] definedValues = GetDiscreteValues(range);
        for (int position = 0; position < definedValues.Length; position++)
        {
            object candidate = definedValues[position];
            if (!TryCompare(candidate, value, out int comparison))
                continue;

            bool beyondValue = upward
                ? (strict ? comparison > 0 : comparison >= 0)
                : (strict ? comparison < 0 : comparison <= 0);
            if (!beyondValue)
                continue;

            if (neighbor == null)
            {
                neighbor = candidate;
                continue;
            }

            if (!TryCompare(candidate, neighbor, out int order))
                continue;

            // A candidate replaces the neighbor only when strictly nearer to value, so among equal
            // candidates the first found stays.
            bool fartherAway = upward ? order >= 0 : order <= 0;
            if (!fartherAway)
                neighbor = candidate;
        }

        return neighbor != null;
    }
}
