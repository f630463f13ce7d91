using System.Text.Json;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>Which part of the US equity trading day a chart shows.</summary>
public enum ChartMarketHoursMode
{
    AllHours,
    RegularHours,
    ExtendedHours
}

/// <summary>
/// The chart's market-hours filter: the mode a run's parameters name, and the Eastern-time session
/// window of each trading day (regular 09:30-16:00, extended 04:00-20:00, no window at weekends).
/// </summary>
public sealed partial class ChartMarketHours
{
    public const string SessionFilterEnabledParameterName = ParameterName + "Enabled";
    public const string SessionFilterModeParameterName = ParameterName + "Mode";

    private static readonly TimeZoneInfo EasternTime = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

    public ChartMarketHours(ChartMarketHoursMode mode) => this.mode = mode;

    /// <summary>
    /// The mode the parameters name: all hours unless the filter is enabled, then the named mode
    /// (regular when none is named).
    /// </summary>
    public static ChartMarketHoursMode ParseMode(IReadOnlyDictionary<string, object>? parameters)
    {
        if (parameters is null || !parameters.TryGetValue(SessionFilterEnabledParameterName, out var enabled) || !ReadBool(enabled))
            return ChartMarketHoursMode.AllHours;
        return parameters.TryGetValue(SessionFilterModeParameterName, out var named)
            && Enum.TryParse<ChartMarketHoursMode>(ReadText(named), true, out var parsed)
            ? parsed
            : ChartMarketHoursMode.RegularHours;
    }

    public bool Keeps(Bar bar) => mode == ChartMarketHoursMode.AllHours || Overlaps(bar.Timestamp, bar.EndTime);

    public IReadOnlyList<Bar> Filter(IReadOnlyList<Bar> bars) =>
        mode == ChartMarketHoursMode.AllHours ? bars : bars.Where(Keeps).ToList();

    /// <summary>The day's session window in UTC, or null when the day has none.</summary>
    private (DateTime Start, DateTime End)? GetWindow(DateOnly day)
    {
        if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            return null;
        var (open, close) = mode == ChartMarketHoursMode.ExtendedHours
            ? (new TimeOnly(4, 0), new TimeOnly(20, 0))
            : mode == ChartMarketHoursMode.RegularHours
                ? (new TimeOnly(9, 30), new TimeOnly(16, 0))
                : (TimeOnly.MinValue, TimeOnly.MaxValue);
        return (TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(open), EasternTime),
            TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(close), EasternTime));
    }

    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    private static bool ReadBool(object? value) => value switch
    {
        bool flag => flag,
        JsonElement { ValueKind: JsonValueKind.True } => true,
        JsonElement { ValueKind: JsonValueKind.String } text => bool.TryParse(text.GetString(), out var parsed) && parsed,
        string text => bool.TryParse(text, out var parsed) && parsed,
        _ => false
    };

    private static string? ReadText(object? value) => value is JsonElement element
        ? element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString()
        : value?.ToString();
}
