/*
 * Converts futures auto-roll settings between enum values and lowercase wire strings, and picks
 * the effective auto-roll flag by precedence: algorithm setting first, then request setting, then
 * a platform default. Resolve also reports which level decided, and that source has its own wire
 * form. Execution times are parsed from fixed invariant-culture formats, with a 09:00 default
 * constant.
 */
using System.Globalization;

namespace WELVORO.Core.Futures;

public static class FuturesAutoRollSettings
{
    /// <summary>
    /// Any value other than On or Off, including Platform, is written as "platform".
    /// </summary>
    public static string ToWire(FuturesAutoRoll value)
    {
        return value switch
        {
            FuturesAutoRoll.On => "on",
            FuturesAutoRoll.Off => "off",
            _ => "platform",
        };
    }

    public static string ToWire(FuturesAutoRollSource source)
    {
        return source switch
        {
            FuturesAutoRollSource.Request => "request",
            FuturesAutoRollSource.Algorithm => "algorithm",
            _ => "platform",
        };
    }

    /// <summary>
    /// Input is trimmed and lowercased, so " ON " parses as On. Null or unrecognized text returns
    /// false and sets result to Platform.
    /// </summary>
    public static bool TryParse(string? value, out FuturesAutoRoll result)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "on":
                result = FuturesAutoRoll.On;
                return true;
            case "off":
                result = FuturesAutoRoll.Off;
                return true;
            case "platform":
                result = FuturesAutoRoll.Platform;
                return true;
            default:
                result = FuturesAutoRoll.Platform;
                return false;
        }
    }

    /// <summary>
    /// Only text that parses to On gives true. "platform", "off" and invalid text all give false.
    /// </summary>
    public static bool ParsePlatformDefault(string? value)
    {
        return TryParse(value, out var parsed) && parsed == FuturesAutoRoll.On;
    }

    /// <summary>
    /// The first setting that is not Platform wins. For example, algorithm Platform, request Off
    /// and default true resolve to (false, Request).
    /// </summary>
    public static (bool Value, FuturesAutoRollSource Source) Resolve(
        FuturesAutoRoll algorithmSetting,
        FuturesAutoRoll requestSetting,
        bool platformDefault)
    {
        if (algorithmSetting != FuturesAutoRoll.Platform)
        {
            return (algorithmSetting == FuturesAutoRoll.On, FuturesAutoRollSource.Algorithm);
        }

        if (requestSetting != FuturesAutoRoll.Platform)
        {
            return (requestSetting == FuturesAutoRoll.On, FuturesAutoRollSource.Request);
        }

        return (platformDefault, FuturesAutoRollSource.Platform);
    }

    public static TimeOnly? TryParseExecutionTime(string? value)
    {
        // Null, or text matching none of the three formats, returns null instead of throwing.
        return TimeOnly.TryParseExact(
            value?.Trim(),
            ["HH:mm:ss", "HH:mm:ss.fff", "HH:mm"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
            ? parsed
            : null;
    }

    public static readonly TimeOnly DefaultExecutionTime = new(9, 0);
}

public sealed record FuturesRollContractWindow(
    int RollIndex,
    string FromContract,
    string ToContract,
    DateTime RollTimeUtc,
    DateTime FromUtc,
    DateTime UntilUtc,
    DateOnly? LastSafeDate,
    DateTime? LastSafeTimeUtc);

public sealed record FuturesContractWindow(
    FuturesRollCalendarEntry Contract,
    DateTime FromUtc,
    DateTime UntilUtc);
