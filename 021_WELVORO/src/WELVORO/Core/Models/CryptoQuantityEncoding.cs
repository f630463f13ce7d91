namespace WELVORO.Core.Models;

/// <summary>
/// Encodes crypto asset quantities (base-asset units) as <c>long</c> using a fixed
/// 1e9 scaling so <see cref="Bar.Volume"/> can carry fractional crypto amounts.
/// Decode by dividing by <see cref="Scale"/>.
/// </summary>
public static class CryptoQuantityEncoding
{
    /// <summary>
    /// The fixed decimal scale applied to crypto quantities (1e9).
    /// </summary>
    public const long Scale = 1_000_000_000L;

    /// <summary>
    /// Converts a decimal crypto quantity to its scaled long representation.
    /// </summary>
    public static long Encode(decimal quantity)
    {
        if (quantity < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity), "Crypto quantity must be non-negative.");
        }
        decimal scaled = quantity * Scale;
        // Amounts finer than nine decimal places throw instead of being rounded, e.g. 0.5 becomes
        // 500000000 but 1.0000000001 is rejected.
        if (decimal.Truncate(scaled) != scaled)
        {
            throw new ArgumentException("Crypto quantity truncates at 1/1000000000.", nameof(quantity));
        }
        // The cast throws OverflowException above long.MaxValue, roughly 9.22e9 whole units.
        return (long)scaled;
    }

    /// <summary>
    /// Converts a scaled long representation back to its decimal crypto quantity.
    /// </summary>
    public static decimal Decode(long quantity)
    {
        // Decimal division keeps the value exact, e.g. 1500000000 decodes to 1.5.
        return quantity / (decimal)Scale;
    }
}
