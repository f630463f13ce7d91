/*
 * Converts a decimal quantity to a long only when the conversion is exact. TryToWholeUnits reports
 * failure as false with zero, and RequireWholeUnits throws InvalidDataException prefixed by its
 * context.
 */
using System.Globalization;

namespace WELVORO.Massive.Models;

/// <summary>
/// Converts quantities to 64-bit whole units. Nothing is silently truncated or defaulted.
/// </summary>
public static class MassiveQuantity
{
    public static bool TryToWholeUnits(decimal value, out long wholeUnits)
    {
        wholeUnits = 0;
        // Negatives, values above long.MaxValue and fractions fail. For 2.5, Truncate gives 2, so
        // it fails, while 3.00 truncates to an equal 3 and passes.
        if (value < 0 || value > long.MaxValue || decimal.Truncate(value) != value)
            return false;

        wholeUnits = decimal.ToInt64(value);
        return true;
    }

    public static long RequireWholeUnits(decimal value, string context)
    {
        if (!TryToWholeUnits(value, out var wholeUnits))
        {
            throw new InvalidDataException(context + " " + value.ToString(CultureInfo.InvariantCulture) +
                                           " cannot be represented losslessly within the supported unsigned 64-bit whole-unit range.");
        }

        return wholeUnits;
    }
}
