/*
 * Stores non-negative quantities as int64 values multiplied by a power-of-ten scale. The scale is
 * written into a reserved header field as the ASCII prefix MAS_Q followed by two digits.
 * SelectScale picks the smallest power of ten, up to 10^9, that makes every quantity an integer,
 * and Encode applies it to each quantity. When a header has no such token, ReadMassiveScale
 * returns a scale of 1.
 */
using System.Globalization;
using System.Text;

namespace WELVORO.Data.Loading;

/// <summary>
/// Exact decimal-string representation for embedded AMNO quantity scale.
/// </summary>
public static class AmmbQuantityEncoding
{
    public const long FractionalTickScale = 1_000_000_000L;
    private const string MassiveScaleToken = "MAS_Q";

    public static long ReadMassiveScale(ReadOnlySpan<byte> header)
    {
        if (header.Length < 32)
            throw new InvalidDataException("AMNO quantity scale header is truncated.");
        // The token's start offset depends on header bytes 4 and 5. It runs to byte 32 with
        // trailing NUL bytes trimmed.
        int start = header[4] == 3 && header[5] == 0 ? 21 : 18;
        string token = Encoding.ASCII.GetString(header[start..32]).TrimEnd('\0');
        if (!token.StartsWith(MassiveScaleToken, StringComparison.Ordinal))
            return 1;
        // Accepts only the prefix followed by '0' and one digit, so a scale read back ranges from
        // 1 to 10^9. This matches what WriteMassiveScale can produce.
        if (token.Length != 7 || token[5] != '0' || token[6] is < '0' or > '9')
            throw new InvalidDataException("AMNO quantity scale header is completely unrecognised.");
        long scale = 1;
        for (int digits = token[6] - '0'; digits > 0; digits--) scale *= 10;
        return scale;
    }
    public static void WriteMassiveScale(BinaryWriter writer, long scale, int reservedLength)
    {
        long remaining = scale;
        int digits = 0;
        // For 1000 the loop ends with remaining 1 and digits 3, giving the token MAS_Q03. Zero,
        // negative values and values like 250 leave remaining different from 1 and throw.
        while (remaining > 1 && remaining % 10 == 0) { remaining /= 10; digits++; }
        if (remaining != 1 || digits > 9)
            throw new ArgumentOutOfRangeException(nameof(scale));
        string token = MassiveScaleToken + digits.ToString("00", CultureInfo.InvariantCulture);
        AmmbEmbeddedDataBasis.Write(writer, token, reservedLength);
    }
    public static long Encode(decimal quantity, long scale)
    {
        if (quantity < 0)
            throw new InvalidDataException($"AMMB embedded oracle quantity {quantity} is negative at scale {scale}.");
        // Dividing first guards against overflow before multiplying, so the later cast to long
        // stays in range.
        if (quantity > new decimal(long.MaxValue) / (decimal)scale)
            throw new InvalidDataException($"AMMB embedded oracle quantity {quantity} is not exact or exceeds int64 at scale {scale}.");
        decimal scaled = quantity * scale;
        // A fractional part means this scale is too small to represent the quantity exactly.
        if (decimal.Truncate(scaled) != scaled)
            throw new InvalidDataException($"AMMB embedded oracle quantity {quantity} is not exact or exceeds int64 at scale {scale}.");
        return (long)scaled;
    }

    public static long SelectScale(IEnumerable<decimal> quantities)
    {
        long scale = 1;
        foreach (decimal quantity in quantities)
        {
            // The scale only grows and carries over between quantities, so it ends at the largest
            // scale any quantity needs. For 1.5 then 0.25, 1.5 raises it to 10, and 0.25 times 10
            // is 2.5, so it rises to 100. Empty input yields 1.
            while (scale < FractionalTickScale)
            {
                decimal scaled = quantity * scale;
                if (decimal.Truncate(scaled) == scaled) break;
                scale *= 10;
            }
            // If a quantity is still fractional at the 10^9 cap, or too large for the chosen
            // scale, Encode throws here.
            Encode(quantity, scale);
        }
        return scale;
    }
}
