namespace WELVORO.Binance;

/// <summary>
/// Encodes decimal order quantities into Binance's scaled micro-volume Int64 representation.
/// </summary>
public static class BinanceVolumeEncoding
{
    /// <summary>
    /// Encodes a decimal quantity using the largest Binance-supported scale that can represent it exactly.
    /// Returns the encoded volume and the selected scale factor.
    /// </summary>
    public static (long Volume, long Scale) Encode(decimal quantity)
    {
        var scale = SelectScale([quantity]);
        return (Encode(quantity, scale), scale);
    }

    /// <summary>
    /// Selects one scale factor that can represent all supplied quantities exactly.
    /// </summary>
    public static long SelectScale(IEnumerable<decimal> quantities)
    {
        // Materialised because the values are scanned once per candidate scale.
        var values = quantities.ToArray();
        if (values.Any(static quantity => quantity < 0m))
            throw new InvalidDataException("Binance volume quantities cannot be negative.");

        // Tries 1e9 down to 1 and returns the first scale that fits every value, so precision
        // stays as high as overflow allows. Empty input returns 1e9.
        for (var scale = 1000000000L; scale >= 1L; scale /= 10L)
        {
            if (values.All(quantity => RepresentsExactly(quantity, scale)))
                return scale;
        }

        throw new InvalidDataException("Binance volume quantities cannot be represented exactly with nine decimal places.");
    }

    /// <summary>
    /// Encodes a decimal quantity after validating that it fits in Binance's Int64 volume field.
    /// </summary>
    public static long Encode(decimal quantity, long scale)
    {
        var factor = 1L;
        // Accepts only 1, 10, … 1e9. Zero, negative or non-power scales overshoot and throw.
        while (factor != scale)
        {
            if (factor >= scale)
                throw new InvalidDataException("Binance volume scale must be a supported power-of-ten encoding scale.");

            if (factor > 1000000000L / 10L)
                throw new InvalidDataException("Binance volume scale must be a supported power-of-ten encoding scale.");

            factor *= 10L;
        }

        if (!RepresentsExactly(quantity, scale))
            throw new InvalidDataException("Binance volume quantity cannot be represented exactly with the requested scale.");

        return (long)(quantity * scale);
    }

    private static bool RepresentsExactly(decimal quantity, long scale)
    {
        if (quantity < decimal.Zero)
            return false;

        // Bounds by division so the product below cannot overflow. At scale 1e9, anything above
        // about 9.22e9 falls through to a smaller scale.
        if (quantity > new decimal(long.MaxValue) / scale)
            return false;

        return quantity * scale == decimal.Truncate(quantity * scale);
    }
}
