/*
 * Checks market-data adjustment mode strings against four accepted values and reports whether a
 * mode includes split or dividend adjustment. Every other method calls Parse first, so a null mode
 * throws ArgumentNullException and any unrecognized one throws ArgumentException. Matching is
 * exact and case-sensitive.
 */
namespace WELVORO.Core.MarketData;

public static class HistoricalDataAdjustmentModeIds
{
    public const String None = "none";
    public const String Split = "split";
    public const String Dividend = "dividend";
    public const String SplitAndDividend = "splitanddividend";

    /// <summary>
    /// Returns the matching constant; for example, "dividend" returns Dividend, while "Split" or "
    /// split" throw.
    /// </summary>
    public static string Parse(string mode)
    {
        ArgumentNullException.ThrowIfNull(mode);
        string result;
        if (mode == None)
            result = None;
        else if (mode == Split)
            result = Split;
        else if (mode == Dividend)
            result = Dividend;
        else if (mode == SplitAndDividend)
            result = SplitAndDividend;
        else
            throw new ArgumentException($"Unsupported market-data adjustment mode '{mode}'. Expected one of '{None}', '{Split}', '{Dividend}', or '{SplitAndDividend}'.", nameof(mode));

        return result;
    }

    public static bool IncludesSplit(string mode)
    {
        var normalized = Parse(mode);
        bool includesSplit;
        // Split adjustment comes from "split" and "splitanddividend"; for example, "dividend"
        // gives false.
        if (normalized == None)
            includesSplit = false;
        else if (normalized == Split)
            includesSplit = true;
        else if (normalized == Dividend)
            includesSplit = false;
        else if (normalized == SplitAndDividend)
            includesSplit = true;
        else
            includesSplit = false;

        return includesSplit;
    }

    public static bool IncludesDividend(string mode)
    {
        var normalized = Parse(mode);
        bool includesDividend;
        // Dividend adjustment comes from "dividend" and "splitanddividend"; for example, "split"
        // gives false.
        if (normalized == None)
            includesDividend = false;
        else if (normalized == Split)
            includesDividend = false;
        else if (normalized == Dividend)
            includesDividend = true;
        else if (normalized == SplitAndDividend)
            includesDividend = true;
        else
            includesDividend = false;

        return includesDividend;
    }

    public static string ParseForDataFeed(string mode, string providerId)
    {
        var normalized = Parse(mode);
        // A null provider or "lean" adds no limit beyond Parse. Any other provider accepts only
        // "none": ("split", "lean") returns "split", but ("split", "other") throws.
        if (providerId is not null && providerId is not "lean")
        {
            if (normalized is not None)
                throw new ArgumentException($"Market-data adjustment mode '{mode}' is not supported by data feed provider '{providerId}'; only '{None}' is supported.", nameof(mode));
        }

        return normalized;
    }
}
