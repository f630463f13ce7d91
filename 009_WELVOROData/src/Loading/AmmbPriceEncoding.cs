/*
 * Converts decimal prices to provider-relative integers through the native engine and rejects any
 * value that does not convert back to exactly the same decimal. Native, range and overflow
 * failures are rethrown as InvalidDataException naming the provider. The 32-bit encoder reuses the
 * 64-bit path and then narrows the result. A separate helper turns a power-of-ten divisor into its
 * digit count.
 */
using WELVORO.Engine.Native;

namespace WELVORO.Data.Loading;

/// <summary>
/// Exact round-trip representation for embedded AMNO price integers.
/// </summary>
public static class AmmbPriceEncoding
{
    public static long EncodeExactInt64(decimal price, int digits, string providerName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);
        long encoded;
        decimal decoded;
        try
        {
            encoded = NativeEngine.ToProviderRelativePrice(price, digits);
            decoded = NativeEngine.ConvertProviderPrice(encoded, digits);
        }
        catch (Exception ex) when (ex is NativeEngineException
            or ArgumentOutOfRangeException or OverflowException)
        {
            throw new InvalidDataException($"{providerName}: price {price:G} cannot be encoded " +
                $"at {digits} digits without losing range or exact decimal value.", ex);
        }
        // A conversion that succeeds but changes the value, for example by rounding, is rejected
        // here instead of being returned.
        if (decoded != price)
            throw new InvalidDataException($"{providerName}: price {price:G} cannot be encoded " +
                $"exactly at {digits} digits; decoded value is {decoded:G}.");
        return encoded;
    }

    public static int EncodeExactInt32(decimal price, int digits, string providerName)
    {
        long encoded = EncodeExactInt64(price, digits, providerName);
        // Checking the range first gives a descriptive InvalidDataException instead of the
        // OverflowException the checked cast would throw.
        if (encoded is < int.MinValue or > int.MaxValue)
        {
            throw new InvalidDataException($"{providerName}: price {price:G} encodes to {encoded} " +
                $"at {digits} digits, outside AMNO's signed 32-bit field.");
        }
        return checked((int)encoded);
    }

    /// <summary>
    /// Returns the number of decimal digits of a divisor that is an exact power of ten.
    /// </summary>
    public static int RequirePowerOfTenDigits(uint divisor, string providerName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);

        int digits = 0;
        // Zero must be rejected before the loop, because 0 % 10 is 0 and the loop would never end.
        if (divisor == 0U)
            throw new InvalidDataException(providerName +
                " divisor is not an exact power-of-ten tick representable by AMNO metadata.");

        // Strips trailing factors of ten: 1000 gives 3 digits and 1 gives 0. 250 stops at 25,
        // which leaves a residual above 1 and is rejected.
        while (divisor % 10U == 0U)
        {
            divisor /= 10U;
            digits++;
        }

        if (divisor > 1U)
            throw new InvalidDataException($"{providerName} divisor leaves residual factor {divisor}.");
        return digits;
    }
}
