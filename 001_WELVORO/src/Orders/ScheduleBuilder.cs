/*
 * Builds and extends a JSON trading schedule in which each symbol carries the same weekday trading
 * intervals and a list of closures in America/New_York time. SerializeSchedule normalizes the
 * symbols and turns a session calendar into closures through BuildHolidays and CreateHoliday. It
 * then serializes the result with the source-generated ScheduleJsonContext. MergeSchedule instead
 * parses an existing schedule, copies one template entry's intervals and closures onto each new
 * symbol, and writes the merged list back. Both paths derive symbol ids with CreateSymbolId and
 * emit entries sorted by name, ignoring case.
 */
using AlpacaMarketInactivityReasonText = Resources.Messages;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orders;

internal static partial class ScheduleBuilder
{
    private const string MarketTimeZone = "America/New_York";
    /// <summary>
    /// Resolved once during type initialization; if ResolveMarketTimeZone throws, the exception
    /// surfaces as a TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly TimeZoneInfo FeedMarketTimeZone = ResolveMarketTimeZone();

    public static string SerializeSchedule(
        IEnumerable<string> symbols,
        IReadOnlyCollection<TradingSession> calendar)
    {
        // Blank names are dropped and the rest trimmed and upper-cased, so " aapl" and "AAPL"
        // yield a single entry.
        var orderedSymbols = symbols
            .Where(static symbol => !String.IsNullOrWhiteSpace(symbol))
            .Select(static symbol => symbol.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static symbol => symbol, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // BuildHolidays takes its date range from the first and last entries, so the calendar must
        // be sorted first.
        var orderedCalendar = calendar.OrderBy(static day => day.Date).ToArray();
        var holidays = BuildHolidays(orderedCalendar);
        // Every symbol gets its own interval list but shares the same holidays list instance.
        var payload = orderedSymbols.Select(symbol => new ScheduleSymbolDto
        {
            SymbolId = CreateSymbolId(symbol),
            SymbolName = symbol,
            ScheduleTimeZone = MarketTimeZone,
            Intervals = CreateScheduleIntervals(),
            Holidays = holidays
        }).ToArray();

        return JsonSerializer.Serialize(payload, ScheduleJsonContext.Default.ScheduleSymbolDtoArray);
    }

    public static string? MergeSchedule(string currentScheduleJson, IEnumerable<string> symbols)
    {
        ScheduleSymbolDto[]? current;
        try
        {
            // Only malformed JSON is caught and turned into null; a null input string raises
            // ArgumentNullException from here.
            current = JsonSerializer.Deserialize(currentScheduleJson, ScheduleJsonContext.Default.ScheduleSymbolDtoArray);
        }
        catch (JsonException)
        {
            return null;
        }

        // The template is the first entry with a name, at least one interval and the market time
        // zone, skipping "XAUUSD"; an empty array or no matching entry makes the method return
        // null.
        var template = current?.FirstOrDefault(static symbol => symbol is not null
            && !String.IsNullOrWhiteSpace(symbol.SymbolName)
            && symbol.SymbolName != "XAUUSD"
            && symbol.Intervals.Count > 0
            && String.Equals(symbol.ScheduleTimeZone, MarketTimeZone, StringComparison.Ordinal));
        if (current is null || template is null)
            return null;

        var existing = current
            .Select(static symbol => symbol.SymbolName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // existing.Add both skips symbols already in the schedule and removes repeats within the
        // input, since a second occurrence finds the name already added; the query is lazy and
        // runs once, inside the ToArray below.
        var added = symbols
            .Where(static symbol => !String.IsNullOrWhiteSpace(symbol))
            .Select(static symbol => symbol.Trim().ToUpperInvariant())
            .Where(existing.Add)
            .Select(symbol => new ScheduleSymbolDto
            {
                SymbolId = CreateSymbolId(symbol),
                SymbolName = symbol,
                ScheduleTimeZone = template.ScheduleTimeZone,
                Intervals = template.Intervals,
                Holidays = template.Holidays
            });

        return JsonSerializer.Serialize(
            current.Concat(added).OrderBy(static symbol => symbol.SymbolName, StringComparer.OrdinalIgnoreCase).ToArray(),
            ScheduleJsonContext.Default.ScheduleSymbolDtoArray);
    }

    private static List<IntervalDto> CreateScheduleIntervals()
    {
        var intervals = new List<IntervalDto>();
        // Seconds are counted from the start of day 0 of a week; days 1 to 5 each open 34,200
        // seconds (9.5 hours) into the day and close at 57,600 (16 hours), so day 1 spans 120,600
        // to 144,000 and days 0 and 6 get no interval.
        for (var day = 1; day <= 5; day++)
        {
            intervals.Add(new IntervalDto
            {
                StartSecond = day * 86_400 + 32_400 + 1_800,
                EndSecond = day * 86_400 + 57_600
            });
        }

        return intervals;
    }

    private static List<HolidayDto> BuildHolidays(IReadOnlyList<TradingSession> calendar)
    {
        // Keyed by date, name and second range so an identical closure is stored only once.
        var holidays = new Dictionary<(DateOnly HolidayDate, string Name, int StartSecond, int EndSecond), HolidayDto>();
        if (calendar.Count == 0)
            return [];

        // ToDictionary throws ArgumentException if two sessions share a date.
        var byDate = calendar.ToDictionary(static day => day.Date);
        var from = calendar[0].Date;
        var to = calendar[^1].Date;
        for (var date = from; date <= to; date = date.AddDays(1))
        {
            var dayOfWeek = date.DayOfWeek;
            var isWeekend = dayOfWeek == DayOfWeek.Sunday || dayOfWeek == DayOfWeek.Saturday;
            if (isWeekend)
                continue;

            // A weekday inside the range with no session becomes a whole-day closure with both
            // seconds at 0.
            if (!byDate.TryGetValue(date, out var day))
            {
                var closedDay = CreateHoliday(date, AlpacaMarketInactivityReasonText.NotTrading(), 0, 0);
                holidays[(date, closedDay.Name, closedDay.StartSecond, closedDay.EndSecond)] = closedDay;
                continue;
            }

            var openAt = ToMarketTime(day.OpenUtc);
            var closeAt = ToMarketTime(day.CloseUtc);
            // Seconds since midnight in market time; a 13:00 close, for example, gives 46,800.
            var startSecond = (int)openAt.TimeOfDay.TotalSeconds;
            var endSecond = (int)closeAt.TimeOfDay.TotalSeconds;

            // A close before 57,600 seconds adds a closure from the close to 86,399, the day's
            // last second; the 13:00 example yields 46,800 to 86,399.
            if (endSecond < 57_600)
            {
                var closeWindow = CreateHoliday(date, AlpacaMarketInactivityReasonText.AfterMarketClosing(), endSecond, 86_399);
                holidays[(date, closeWindow.Name, closeWindow.StartSecond, closeWindow.EndSecond)] = closeWindow;
            }

            // An open after 34,200 seconds adds a closure from midnight up to the open.
            if (startSecond > 34_200)
            {
                var lateOpen = CreateHoliday(date, AlpacaMarketInactivityReasonText.MarketClosed(), 0, startSecond);
                holidays[(date, lateOpen.Name, lateOpen.StartSecond, lateOpen.EndSecond)] = lateOpen;
            }
        }

        // Sorted by date, then by name, so a day with both a late open and an early close lists
        // its two entries in name order.
        return holidays.Values
            .OrderBy(static holiday => holiday.HolidayDate)
            .ThenBy(static holiday => holiday.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static HolidayDto CreateHoliday(DateOnly date, string name, int startSecond, int endSecond)
    {
        // HolidayDate becomes whole days since the Unix epoch, so the day after the epoch gives 1.
        var holidayUtc = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        return new HolidayDto
        {
            HolidayId = CreateHolidayId(date, name, startSecond, endSecond),
            Name = name,
            Description = name,
            ScheduleTimeZone = MarketTimeZone,
            HolidayDate = (long)(holidayUtc - DateTime.UnixEpoch).TotalDays,
            IsRecurring = false,
            StartSecond = startSecond,
            EndSecond = endSecond
        };
    }

    private static int CreateHolidayId(DateOnly date, string name, int startSecond, int endSecond)
    {
        // HashCode.Combine is seeded per process, so the same closure gets a different id in each
        // run.
        return HashCode.Combine(date, name.ToUpperInvariant(), startSecond, endSecond);
    }

    private static int CreateSymbolId(string symbol)
    {
        // Hashing the upper-cased UTF-8 name makes ids ignore case and stay the same across runs;
        // the first four bytes are read in the machine's byte order.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(symbol.ToUpperInvariant()));
        // Clearing the sign bit keeps the value non-negative, and 0 is then mapped to 1, so every
        // id is positive.
        var value = BitConverter.ToInt32(hash.AsSpan(0, 4)) & int.MaxValue;
        return value == 0 ? 1 : value;
    }

    private static DateTime ToMarketTime(DateTime utc)
    {
        // SpecifyKind relabels the value as UTC whatever its Kind, so a value marked Local is read
        // as UTC rather than shifted.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), FeedMarketTimeZone);
    }

    private static TimeZoneInfo ResolveMarketTimeZone()
    {
        // The IANA id is tried first, with the Windows id as fallback, which throws
        // TimeZoneNotFoundException if it is also missing.
        if (TimeZoneInfo.TryFindSystemTimeZoneById(MarketTimeZone, out var exactMatch))
            return exactMatch;

        return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    }

    private sealed class ScheduleSymbolDto
    {
        public int SymbolId { get; init; }
        public string SymbolName { get; init; } = String.Empty;
        public string ScheduleTimeZone { get; init; } = MarketTimeZone;
        public List<IntervalDto> Intervals { get; init; } = [];
        public List<HolidayDto> Holidays { get; init; } = [];
    }

    /// <summary>
    /// Offsets in seconds from the week origin used by CreateScheduleIntervals.
    /// </summary>
    private sealed class IntervalDto
    {
        public int StartSecond { get; init; }
        public int EndSecond { get; init; }
    }

    /// <summary>
    /// HolidayDate counts days since the epoch, while StartSecond and EndSecond are seconds within
    /// that day.
    /// </summary>
    private sealed class HolidayDto
    {
        public int HolidayId { get; init; }
        public string Name { get; init; } = String.Empty;
        public string Description { get; init; } = String.Empty;
        public string ScheduleTimeZone { get; init; } = MarketTimeZone;
        public long HolidayDate { get; init; }
        public bool IsRecurring { get; init; }
        public int StartSecond { get; init; }
        public int EndSecond { get; init; }
    }

    [JsonSourceGenerationOptions(
        WriteIndented = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(ScheduleSymbolDto[]))]
    private partial class ScheduleJsonContext : JsonSerializerContext;
}
