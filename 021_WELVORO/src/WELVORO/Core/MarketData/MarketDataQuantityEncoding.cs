/*
 * Adds two scaled integer quantities by putting both on the least common multiple of their scales.
 * For example, 7 at scale 2 plus 3 at scale 3 gives 21 + 6, which is 27 at scale 6.
 */
namespace WELVORO.Core.MarketData;

public static class MarketDataQuantityEncoding
{
    public static (long RawValue, long Scale) Add(long left, long leftScale, long right, long rightScale)
    {
        if (leftScale <= 0 || rightScale <= 0)
            throw new ArgumentOutOfRangeException(nameof(leftScale), "Quantity scale must be greater than zero.");

        // Throws OverflowException if that multiple exceeds long.
        var scale = checked(leftScale / Gcd(leftScale, rightScale) * rightScale);

        var added = (decimal)left * (scale / leftScale) + (decimal)right * (scale / rightScale);
        // On overflow, drops shared trailing zeros of sum and scale.
        while ((added > long.MaxValue || added < long.MinValue) && scale % 10 == 0 && added % 10 == 0)
        {
            added /= 10;
            scale /= 10;
        }

        return ((long)added, scale);
    }

    private static long Gcd(long a, long b)
    {
        while (b != 0)
            (a, b) = (b, a % b);
        return a;
    }
}
