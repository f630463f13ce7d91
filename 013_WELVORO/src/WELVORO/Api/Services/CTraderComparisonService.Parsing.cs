/*
 * Checks that configured reference directories sit under their root, and turns a JSON settings
 * object into a ComparisonKey, rejecting out-of-range values with InvalidDataException. Timeframe
 * text is read in prefix form, such as "M15" or "MN1", then written back as a code through
 * ShortText. ParseTimeframe feeds FormatTimeframeCode, and anything neither prefix rule handles
 * falls through to Timeframe.Parse.
 */
using WELVORO.Core.Models;
using System.Globalization;
using System.Text.Json;

namespace WELVORO.Api.Services;

public sealed partial class CTraderComparisonService : IDisposable, IAsyncDisposable
{
    private static string BuildRelativePath(string path, string root, string label)
    {
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException($"Reference root not found: {root}");
        }

        // Resolving to a full path first lets relative inputs and ".." segments be judged by where
        // they really point.
        string fullPath = Path.GetFullPath(path);
        string relative = Path.GetRelativePath(root, fullPath);
        // A result of "..", one starting with "../", or a rooted path (for example on another
        // drive) means the directory lies outside root.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new InvalidOperationException($"Configured {label} must be under the configured root.");
        }

        return !Directory.Exists(fullPath) ? throw new DirectoryNotFoundException($"Configured {label} directory not found: {fullPath}") : fullPath;
    }

    private static ComparisonKey ParseRow(JsonElement element, string path)
    {
        // Accepted values are 1, 2, 3, 4, 6, 8, 12 and 24. For example, 5 fails because 24 % 5 is
        // 4.
        int candleSeconds = ReadRequiredInt32(element, "candleSeconds", path + " foxRobotFitted");
        if (candleSeconds <= 0 || candleSeconds > 24 || 24 % candleSeconds != 0)
        {
            throw new InvalidDataException("Fox-Robot candle seconds must divide the 24-hour day evenly: " + path + " foxRobotFitted.candleSeconds.");
        }

        int slowIndicatorMinutes = ReadRequiredInt32(element, "slowIndicatorMinutes", path + " foxRobotFitted");
        if (slowIndicatorMinutes < 0)
        {
            throw new InvalidDataException("Fox-Robot slow indicator minutes must not be negative: " + path + " foxRobotFitted.slowIndicatorMinutes.");
        }

        int startHour = ReadRequiredInt32(element, "startHour", path + " foxRobotFitted");
        int endHour = ReadRequiredInt32(element, "endHour", path + " foxRobotFitted");
        // Both bounds are inclusive, so 28 passes and 29 is rejected; startHour and endHour are
        // not checked against each other.
        if (startHour < 0 || startHour > 28 || endHour < 0 || endHour > 28)
        {
            throw new InvalidDataException("Fox-Robot hours must be between 0 and 28: " + path + " foxRobotFitted.startHour/endHour.");
        }

        decimal positionSize = ReadRequiredDecimal(element, "positionSize", path + " foxRobotFitted");
        decimal commissionPerSide = ReadRequiredDecimal(element, "commissionPerSide", path + " foxRobotFitted");
        if (positionSize <= 0m || commissionPerSide <= 0m)
        {
            throw new InvalidDataException("Fox-Robot position size and commission must be positive: " + path + " foxRobotFitted.positionSize/commissionPerSide.");
        }

        // Arguments are passed by position, so their order must match the ComparisonKey
        // constructor. exitLongAt70Size is handed to ParseDecimal as a raw property, while
        // exitZeroBarsBefore and requirePreviousBarMacdImprovement are read as strings and
        // converted afterwards.
        return new ComparisonKey(ReadRequiredString(element, "entryLongName", path + " foxRobotFitted"), ReadRequiredString(element, "entryShortName", path + " foxRobotFitted"), ReadRequiredString(element, "exitLongName", path + " foxRobotFitted"), ReadRequiredString(element, "exitShortName", path + " foxRobotFitted"), ParseDecimal(ReadRequiredProperty(element, "exitLongAt70Size", path + " foxRobotFitted"), path + " foxRobotFitted"), ReadRequiredDecimal(element, "signalSlShortPips", path + " foxRobotFitted"), ReadRequiredDecimal(element, "signalSlLongPips", path + " foxRobotFitted"), ParseDayOfWeek(ReadRequiredString(element, "tradingDay", path + " foxRobotFitted")), ReadRequiredBoolean(element, "allowRepeatedSameDaySignals", path + " foxRobotFitted"), candleSeconds, slowIndicatorMinutes, ParseInt32(ReadRequiredString(element, "exitZeroBarsBefore", path + " foxRobotFitted")), startHour, positionSize, commissionPerSide, endHour, ParseBoolean(ReadRequiredString(element, "requirePreviousBarMacdImprovement", path + " foxRobotFitted")));
    }

    private static DayOfWeek? ParseDayOfWeek(string value)
    {
        // Matching is exact and case-sensitive, so "Monday" throws while "monday" passes; "none"
        // gives null.
        return value switch
        {
            "none" => null,
            "monday" => DayOfWeek.Monday,
            "friday" => DayOfWeek.Friday,
            "sunday" => DayOfWeek.Sunday,
            "tuesday" => DayOfWeek.Tuesday,
            "saturday" => DayOfWeek.Saturday,
            "thursday" => DayOfWeek.Thursday,
            "wednesday" => DayOfWeek.Wednesday,
            _ => throw new InvalidDataException($"unsupported Fox-Robot trading day: {value}")
        };
    }

    internal static string FormatTimeframeCode(string timeframe)
    {
        Timeframe parsed = ParseTimeframe(timeframe);
        string text = ShortText(parsed);
        // H6, H8 and H12 all collapse to "H1". Otherwise a trailing unit letter moves to the
        // front: "15m" becomes "M15" and "4h" becomes "H4". Because EndsWith is case-sensitive,
        // 'm' (minutes) and 'M' (months, written "MN") stay distinct, so "1M" becomes "MN1".
        return text == "H6"
            ? "H1"
            : text == "H8"
                ? "H1"
                : text == "H12"
                    ? "H1"
                    : text.EndsWith('s')
                        ? "S" + text[..^1]
                        : text.EndsWith('m')
                            ? "M" + text[..^1]
                            : text.EndsWith('h')
                                ? "H" + text[..^1]
                                : text.EndsWith('D')
                                    ? "D" + text[..^1]
                                    : text.EndsWith('W')
                                        ? "W" + text[..^1]
                                        : text.EndsWith('M')
                                            ? "MN" + text[..^1]
                                            : throw new ArgumentException("unsupported reference timeframe: " + timeframe, nameof(timeframe));
    }

    private static Timeframe ParseTimeframe(string timeframe)
    {
        if (string.IsNullOrWhiteSpace(timeframe))
        {
            throw new ArgumentException("reference timeframe is required", nameof(timeframe));
        }

        string text = timeframe.Trim();
        // NumberStyles.None rejects signs and spaces, so "MN3" gives three months. "MN0" and
        // "MN-1" fall through, fail the count parse below because of the 'N', and reach
        // Timeframe.Parse.
        if (text.StartsWith("MN", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(text[2..], NumberStyles.None, CultureInfo.InvariantCulture, out int months) && months > 0)
        {
            return Timeframe.Months(months);
        }

        // A lone character has no count to read, so it goes straight to Timeframe.Parse.
        if (text.Length <= 1)
        {
            return Timeframe.Parse(text);
        }

        // The unit is lower-cased, so "M15" and "m15" both mean 15 minutes; only the "MN" prefix
        // above selects months. An unknown unit, or a count that is missing or zero, falls back to
        // Timeframe.Parse.
        char unit = char.ToLowerInvariant(text[0]);
        return int.TryParse(text[1..], NumberStyles.None, CultureInfo.InvariantCulture, out int count) && count > 0
            ? unit == 's'
                ? Timeframe.Seconds(count)
                : unit == 'm'
                    ? Timeframe.Minutes(count)
                    : unit == 'h'
                        ? Timeframe.Hours(count)
                        : unit == 'd'
                            ? Timeframe.Days(count)
                            : unit == 'w'
                                ? Timeframe.Weeks(count)
                                : Timeframe.Parse(text)
            : Timeframe.Parse(text);
    }
}
