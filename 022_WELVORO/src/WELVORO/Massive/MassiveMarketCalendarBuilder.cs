/*
 * Builds a JSON market calendar. When any non-blank symbol is given, it emits one schedule entry
 * holding weekday trading intervals and a holiday list; otherwise it emits an empty array.
 * Holidays start as rule-based exceptions for each year from 2000 to five years past the current
 * UTC year. Supplied holiday records that pass the exchange and status filters then replace the
 * entry for their date. Serialization goes through a source-generated context that writes
 * indented, camel-case JSON.
 */
using WELVORO.Core.MarketData;
using WELVORO.Massive.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Massive;

public static partial class MassiveMarketCalendarBuilder
{
    public const string MarketTimeZoneId = "America/New_York";

    /// <summary>
    /// Passes an empty holiday collection, so only rule-based exceptions appear.
    /// </summary>
    public static string BuildJson(IEnumerable<string> symbols)
    {
        return BuildJson(symbols, Array.Empty<MassiveHolidayRecord>());
    }

    public static string BuildJson(IEnumerable<string> symbols, IReadOnlyCollection<MassiveHolidayRecord> upcomingHolidays)
    {
        // Symbols only decide whether output is produced. Their values and count never reach the
        // schedule, which always has SymbolId 1.
        var dtos = symbols.Any(static symbol => !string.IsNullOrWhiteSpace(symbol))
            ? new[] { new SymbolSchedule { SymbolId = 1, SymbolName = Resources.Messages.gs(), ScheduleTimeZone = Resources.Messages.aR(), Intervals = BuildRegularIntervals(), Holidays = BuildHolidays(upcomingHolidays) } }
            : Array.Empty<SymbolSchedule>();

        return JsonSerializer.Serialize(dtos, MarketCalendarJsonContext.Default.SymbolScheduleArray);
    }

    private static List<TradingInterval> BuildRegularIntervals()
    {
        var intervals = new List<TradingInterval>();
        // Offsets are whole days from a day-0 origin. Day 1 gives start 86400 + 32400 + 1800 =
        // 120600 and end 86400 + 57600 = 144000.
        for (var day = 1; day <= 5; day++)
        {
            var dayOffset = day * 86400;
            intervals.Add(new TradingInterval
            {
                StartSecond = dayOffset + (9 * 3600) + (30 * 60),
                EndSecond = dayOffset + (16 * 3600)
            });
        }

        return intervals;
    }

    private static List<HolidayInfo> BuildHolidays(IReadOnlyCollection<MassiveHolidayRecord> holidays)
    {
        var startYear = 2000;
        // The upper bound follows the clock, so the holiday list grows as years pass.
        var endYear = DateTime.UtcNow.Year + 5;
        var mergedHolidays = new Dictionary<DateOnly, HolidayInfo>();

        foreach (var year in Enumerable.Range(startYear, (endYear - startYear) + 1))
        {
            foreach (var (date, exception) in UsEquityCalendarRules.GetExceptions(year))
            {
                // Keying by date means a later write for the same date replaces the earlier one.
                // This is how supplied records override rule entries.
                mergedHolidays[date] = BuildHoliday(date, exception.Label, exception.Close);
            }
        }

        foreach (var holiday in holidays)
        {
            if (!string.Equals(holiday.Exchange, Resources.Messages.gT(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Trimming and lowercasing let the record's status match regardless of case or
            // surrounding spaces.
            var status = holiday.Status.Trim().ToLowerInvariant();
            if (status == Resources.Messages.gt())
            {
                // A null close time yields StartSecond and EndSecond of 0, a full-day entry.
                mergedHolidays[holiday.Date] = BuildHoliday(holiday.Date, holiday.Name, null);
                continue;
            }

            if (status != Resources.Messages.gU())
            {
                continue;
            }

            // Records with this status but no close time are skipped, so any rule-based entry for
            // that date survives.
            if (!holiday.CloseUtc.HasValue)
            {
                continue;
            }

            var closeUtc = holiday.CloseUtc.GetValueOrDefault();
            var closeLocal = TimeOnly.FromDateTime(ConvertUtcToMarketLocal(closeUtc));
            mergedHolidays[holiday.Date] = BuildHoliday(holiday.Date, holiday.Name, closeLocal);
        }

        // Sorting by days since the Unix epoch gives chronological output no matter the insertion
        // order.
        return mergedHolidays.Values.OrderBy(static holiday => holiday.HolidayDate).ToList();
    }

    private static HolidayInfo BuildHoliday(DateOnly date, string name, TimeOnly? closeLocal)
    {
        // HolidayDate counts days since 1970-01-01, so 2000-01-01 becomes 10957. For a partial
        // day, StartSecond is the local close, such as 13:00 → 46800, and EndSecond is 86400 to
        // cover the rest of the day.
        var holidayDateUtc = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        return new HolidayInfo
        {
            HolidayId = date.DayNumber,
            Name = name,
            Description = name,
            ScheduleTimeZone = Resources.Messages.aR(),
            HolidayDate = (long)(holidayDateUtc - DateTime.UnixEpoch).TotalDays,
            IsRecurring = false,
            StartSecond = closeLocal.HasValue ? (int)closeLocal.Value.ToTimeSpan().TotalSeconds : 0,
            EndSecond = closeLocal.HasValue ? 86_400 : 0
        };
    }

    private static DateTime ConvertUtcToMarketLocal(DateTime timestampUtc)
    {
        var timeZone = ResolveTimeZone();
        return TimeZoneInfo.ConvertTimeFromUtc(timestampUtc, timeZone);
    }

    private static TimeZoneInfo ResolveTimeZone()
    {
        // If the first identifier is not found, it falls back to the second.
        // FindSystemTimeZoneById throws if that one is also missing.
        return TimeZoneInfo.TryFindSystemTimeZoneById(Resources.Messages.aR(), out var timeZone)
            ? timeZone
            : TimeZoneInfo.FindSystemTimeZoneById(Resources.Messages.ar());
    }

    private sealed class SymbolSchedule
    {
        public long SymbolId { get; set; }

        public string SymbolName { get; set; } = string.Empty;

        public string ScheduleTimeZone { get; set; } = Resources.Messages.aR();

        public List<TradingInterval> Intervals { get; set; } = new();

        public List<HolidayInfo> Holidays { get; set; } = new();
    }

    private sealed class TradingInterval
    {
        public int StartSecond { get; set; }

        public int EndSecond { get; set; }
    }

    /// <summary>
    /// StartSecond and EndSecond are seconds within the holiday's date. Both zero denote a full-day
    /// entry.
    /// </summary>
    private sealed class HolidayInfo
    {
        public long HolidayId { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string ScheduleTimeZone { get; set; } = Resources.Messages.aR();

        public long HolidayDate { get; set; }

        public bool IsRecurring { get; set; }

        public int StartSecond { get; set; }

        public int EndSecond { get; set; }
    }

    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(SymbolSchedule[]))]
    private partial class MarketCalendarJsonContext : JsonSerializerContext
    {
    }
}
