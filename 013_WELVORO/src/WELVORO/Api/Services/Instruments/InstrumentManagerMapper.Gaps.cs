using System.Globalization;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services.Instruments;

public static partial class InstrumentManagerMapper
{
    /// <summary>The roll rules an override may name: the library's futures roll modes.</summary>
    public static readonly string[] RollRules = Enum.GetNames<FuturesRollMode>();

    /// <summary>The continuous-contract adjustments an override may name.</summary>
    public static readonly string[] ContinuousAdjustments = Enum.GetNames<ContinuousContractAdjustment>();

    /// <summary>The canonical name of a roll rule, matched ignoring case, or null when none matches.</summary>
    public static string? NormalizeRollRule(string value)
        => RollRules.FirstOrDefault(name => string.Equals(name, value.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The canonical name of a continuous adjustment, matched ignoring case, or null when none matches.</summary>
    public static string? NormalizeContinuousAdjustment(string value)
        => ContinuousAdjustments.FirstOrDefault(name => string.Equals(name, value.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The wire name of a security type: its enum name in lower case, e.g. "future".</summary>
    public static string SecurityTypeToWire(SecurityType type) => type.ToString().ToLowerInvariant();

    private static string? FormatTime(TimeSpan? time)
        => time?.ToString(@"hh\:mm", CultureInfo.InvariantCulture);

    private static string? FormatDate(DateOnly? date)
        => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Seconds since midnight of an "HH:mm" time; blank or unreadable text counts as midnight.</summary>
    private static int Hhmm(string? value)
        => TimeOnly.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? (int)time.ToTimeSpan().TotalSeconds
            : 0;
}
