/*
 * Maps an instrument name to a short dated contract symbol. The name is split into a root and an
 * expiry token, and the token is read either as numeric MM-YY or as a month abbreviation plus
 * year. The month and year then go through FuturesSymbolParts together with the month code from
 * FuturesSymbology. Any unrecognised shape returns false with the contract left empty.
 */
using System.Globalization;
using System.Linq;
using WELVORO.Core.Futures;

namespace WELVORO.Data.OrderFlow.Import;

/// <summary>
/// Converts NinjaTrader instrument names to canonical WELVORO dated contracts.
/// </summary>
public static class NinjaTraderInstrumentNames
{
    /// <summary>
    /// The index plus one is the month number, so the entries must stay in calendar order.
    /// </summary>
    private static readonly string[] MonthCodes =
    {
        "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC"
    };

    /// <summary>
    /// Accepts <c>ROOT MM-YY</c> names or a three-letter month followed by a two- or four-digit year,
    /// and returns the short dated contract symbol.
    /// </summary>
    public static bool TryMapContract(string? instrument, out string contract)
    {
        contract = string.Empty;
        if (string.IsNullOrWhiteSpace(instrument))
        {
            return false;
        }

        string[] parts = instrument.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // There must be exactly two space-separated tokens, and the root may hold only letters and
        // digits. "ES 03-25" passes, while "ES-MINI 03-25" and "ES" alone fail.
        if (parts.Length != 2 || !parts[0].All(char.IsAsciiLetterOrDigit))
        {
            return false;
        }

        string root = parts[0].ToUpperInvariant();
        string expiryToken = parts[1].ToUpperInvariant();
        int month;
        int year;
        if (expiryToken.Length == 5 && expiryToken[2] == '-')
        {
            // NumberStyles.None rejects signs and spaces, so "03-25" gives month 3 and year 25,
            // while "+3-25" fails.
            if (!int.TryParse(expiryToken.AsSpan(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out month) ||
                month < 1 || month > 12 ||
                !int.TryParse(expiryToken.AsSpan(3), NumberStyles.None, CultureInfo.InvariantCulture, out int yearShort))
            {
                return false;
            }

            // A two-digit year is always placed in the 2000s, so 25 becomes 2025.
            year = 2000 + yearShort;
        }
        else
        {
            // Only the first three characters are compared after uppercasing, so "mar25" matches
            // MAR at index 2.
            int monthIndex = expiryToken.Length < 3 ? -1 : Array.IndexOf(MonthCodes, expiryToken[..3]);
            if (monthIndex < 0)
            {
                return false;
            }

            int length = expiryToken.Length;
            // Length 5 means a two-digit year and length 7 a four-digit year. "MAR25" and
            // "MAR2025" both end as 2025.
            if (length != 5 && length != 7)
            {
                return false;
            }

            if (!int.TryParse(expiryToken.AsSpan(3), NumberStyles.None, CultureInfo.InvariantCulture, out int parsedYear))
            {
                return false;
            }

            month = monthIndex + 1;
            year = expiryToken.Length == 5 ? 2000 + parsedYear : parsedYear;
        }

        // The month code comes from FuturesSymbology, and ToShortSymbol produces the returned
        // text.
        FuturesSymbolParts parsed = new(root, FuturesSymbology.MonthCode(month), month, year);
        contract = parsed.ToShortSymbol();
        return true;
    }
}
