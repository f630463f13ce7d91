using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace WELVORO.Core.Futures;

/// <summary>
/// Futures symbol syntax helpers.
/// A standard contract identifier is <c>ROOT</c> + month code + year (<c>GCZ25</c>).
/// Continuous contracts use the <c>_CONT</c> suffix (<c>GC_CONT</c>).
/// </summary>
public static class FuturesSymbology
{
    /// <summary>
    /// CME futures contract month codes (<c>F</c> January … <c>Z</c> December).
    /// </summary>
    private const string MonthCodes = "FGHJKMNQUVXZ";

    /// <summary>Suffix appended to a root symbol for the continuous contract.</summary>
    public const string ContinuousSuffix = "_CONT";

    /// <summary>Returns the futures month code for a 1-12 calendar month.</summary>
    public static char MonthCode(int month)
    {
        if (month is < 1 or > 12)
            throw new ArgumentOutOfRangeException(nameof(month), month, "Month must be between 1 and 12.");
        return MonthCodes[month - 1];
    }

    /// <summary>Resolves a futures month code to a 1-12 calendar month.</summary>
    public static bool TryGetMonth(char monthCode, out int month)
    {
        // Upper-casing lets lowercase codes resolve; an unknown code gives index -1, so month is 0
        // and the result is false.
        int index = MonthCodes.IndexOf(char.ToUpperInvariant(monthCode));
        month = index + 1;
        return index >= 0;
    }

    /// <summary>
    /// Parses a futures contract symbol such as <c>GCZ25</c> or the short form <c>GCZ5</c>.
    /// </summary>
    /// <param name="symbol">Case-insensitive symbol (trimmed).</param>
    /// <param name="referenceDate">
    /// Used to resolve the year from the last digit when the symbol gives a single-digit year.
    /// </param>
    /// <param name="parts">Parsed root, month code, month, and full year.</param>
    public static bool TryParse(
        string symbol,
        DateOnly referenceDate,
        [NotNullWhen(true)] out FuturesSymbolParts? parts)
    {
        parts = null;
        if (string.IsNullOrWhiteSpace(symbol))
            return false;

        string text = symbol.Trim().ToUpperInvariant();
        int yearCursor = text.Length;

        // Scans back over trailing digits only; the month letter stops the scan, so digits inside
        // the root stay part of the root.
        while (yearCursor > 0 && char.IsAsciiDigit(text[yearCursor - 1]))
            yearCursor--;

        int yearDigitCount = text.Length - yearCursor;
        // Three-digit years are rejected; yearCursor of at least 2 leaves room for one root
        // character and the month code.
        if (yearDigitCount is not (1 or 2 or 4) || yearCursor < 2)
            return false;

        char monthCode = text[yearCursor - 1];
        if (!TryGetMonth(monthCode, out int month))
            return false;

        string root = text[..(yearCursor - 1)];
        if (root.Length == 0 || !root.All(char.IsAsciiLetterOrDigit))
            return false;

        // Only ASCII digits reach here and at most four of them, so the parse cannot fail or
        // overflow.
        int yearValue = int.Parse(text[yearCursor..], NumberStyles.None, CultureInfo.InvariantCulture);
        int year;
        if (yearDigitCount == 4)
        {
            year = yearValue;
        }
        else if (yearDigitCount == 2)
        {
            // Two-digit years always map into the 2000s, so 99 becomes 2099.
            year = 2000 + yearValue;
        }
        else
        {
            // With reference year 2025, digit 3 gives 2023, which is too far back and becomes
            // 2033. With reference year 2020, digit 9 gives 2029, which is too far ahead and
            // becomes 2019.
            int baseYear = referenceDate.Year - referenceDate.Year % 10 + yearValue;
            year = baseYear;
            // Single-digit years resolve to between one year back and eight years ahead.
            if (baseYear < referenceDate.Year - 1)
                year = baseYear + 10;
            else if (baseYear > referenceDate.Year + 8)
                year = baseYear - 10;
        }

        parts = new FuturesSymbolParts(root, monthCode, month, year);
        return true;
    }

    /// <summary>True when the symbol ends with <see cref="ContinuousSuffix"/>.</summary>
    public static bool IsContinuousSymbol(string? symbol) =>
        symbol?.EndsWith(ContinuousSuffix, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Continuous contract symbol for a root (e.g. <c>GC_CONT</c>).</summary>
    public static string ContinuousSymbol(string root) =>
        root.Trim().ToUpperInvariant() + ContinuousSuffix;

    /// <summary>
    /// Number of decimal digits displayed for a minimum price increment (tick size).
    /// </summary>
    public static int DigitsForTick(decimal tickSize)
    {
        if (tickSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(tickSize), tickSize, "Tick size must be positive.");

        // Dividing by one with 28 decimal places strips trailing zeros, so 0.250m and 0.25m both
        // report 2 digits.
        int[] bits = decimal.GetBits(tickSize / 1.0000000000000000000000000000m);
        // The scale sits in bits 16 to 23 of the flags word, e.g. 0.25 gives 2 and 1 gives 0.
        return (bits[3] >> 16) & 0xFF;
    }
}
