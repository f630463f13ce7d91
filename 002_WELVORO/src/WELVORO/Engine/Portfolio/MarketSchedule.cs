/*
 * Builds a per-symbol table of weekly trading windows and dated holiday closures, either from a
 * JSON file of schedule entries or from one trading-hours definition, and answers whether a market
 * is open at a UTC instant. Both factories check every interval and resolve each time zone before
 * anything is stored, so a bad entry aborts the whole build. Lookups try the exact ticker first
 * and then a "default" key; FromDefinition stores its schedule only under that key. IsMarketOpen
 * checks holidays before weekly windows, so a holiday match closes the market even inside an open
 * window.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core.Models;

namespace WELVORO.Engine.Portfolio;

public sealed partial class MarketSchedule
{
    /// <summary>
    /// Keyed by symbol name with ordinal, case-insensitive comparison; a "default" entry, when
    /// present, serves every ticker that has no entry of its own.
    /// </summary>
    private readonly Dictionary<string, ProviderSchedule> _schedules;

    /// <summary>
    /// Only Load and FromDefinition create instances, and each passes in a dictionary it has
    /// finished filling.
    /// </summary>
    private MarketSchedule(Dictionary<string, ProviderSchedule> schedules)
    {
        _schedules = schedules;
    }

    public static MarketSchedule Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Schedule path is required.", nameof(path));
        if (!File.Exists(path))
            throw new FileNotFoundException($"CTrader schedule file not found: {path}");

        // The source-generated context reads property names case-insensitively; a JSON literal
        // null gives a null list, which is rejected just below like an empty array.
        List<CTraderScheduleEntry>? entries =
            JsonSerializer.Deserialize(
                File.ReadAllText(path),
                MarketScheduleJsonContext.Default.ListCTraderScheduleEntry);
        if (entries is null || entries.Count == 0)
            throw new InvalidDataException($"CTrader schedule file is empty: {path}");

        // Because keys ignore case, "EURUSD" and "eurusd" count as the same symbol and are
        // rejected as a duplicate.
        var schedules = new Dictionary<string, ProviderSchedule>(StringComparer.OrdinalIgnoreCase);
        foreach (CTraderScheduleEntry entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.SymbolName))
                throw new InvalidDataException($"CTrader schedule file contains an entry without symbolName: {path}");
            if (schedules.ContainsKey(entry.SymbolName))
                throw new InvalidDataException(
                    $"CTrader schedule file {path} contains duplicate symbolName '{entry.SymbolName}'.");

            // The entry's own zone is required: ResolveTimeZone returns null for a blank id, so a
            // missing zone fails here rather than falling back to anything.
            TimeZoneInfo? timeZone = ResolveTimeZone(entry.ScheduleTimeZone);
            if (timeZone is null)
                throw new InvalidDataException(
                    $"CTrader schedule {entry.SymbolName} has unsupported scheduleTimeZone '{entry.ScheduleTimeZone}'.");

            // A missing intervals list gives an empty list, and such a symbol is never reported
            // open. Order does not matter, because IsMarketOpen scans every interval.
            var weeklyIntervals = (entry.Intervals?.Select(e => NormaliseInterval(e.StartSecond, e.EndSecond,
                    $"CTrader schedule {entry.SymbolName} interval"))
                .ToList() ?? [])!;

            Dictionary<DateOnly, List<HolidayInterval>> holidays = new();
            if (entry.Holidays is not null)
            {
                foreach (CTraderHoliday holiday in entry.Holidays)
                {
                    // HolidayDate counts whole days from the Unix epoch, so 0 is the epoch day
                    // itself and 7 is one week later.
                    var holidayDate = DateOnly.FromDateTime(DateTime.UnixEpoch.AddDays(holiday.HolidayDate));

                    // A holiday with no zone of its own inherits the entry's zone. A zone that is
                    // named but cannot be resolved fails the load.
                    TimeZoneInfo? holidayTimeZone = string.IsNullOrWhiteSpace(holiday.ScheduleTimeZone)
                        ? timeZone
                        : ResolveTimeZone(holiday.ScheduleTimeZone);
                    if (holidayTimeZone is null)
                        throw new InvalidDataException(
                            $"CTrader schedule {entry.SymbolName} holiday has unsupported scheduleTimeZone '{holiday.ScheduleTimeZone}'.");

                    // Start 0 with end 0 marks the whole day closed; any other pair must lie
                    // within one day.
                    ValidateHolidayInterval(holiday.StartSecond, holiday.EndSecond,
                        $"CTrader schedule {entry.SymbolName} holiday");
                    // Several holidays can share a date, so each date maps to a list of intervals.
                    if (!holidays.TryGetValue(holidayDate, out List<HolidayInterval>? holidayQuotes))
                    {
                        holidayQuotes = [];
                        holidays[holidayDate] = holidayQuotes;
                    }

                    holidayQuotes.Add(new HolidayInterval(holiday.StartSecond, holiday.EndSecond, holidayTimeZone,
                        holiday.Name));
                }
            }

            // The entry is stored only after all of its intervals and holidays have passed
            // validation.
            schedules[entry.SymbolName] = new ProviderSchedule(timeZone, weeklyIntervals, holidays);
        }

        return new MarketSchedule(schedules);
    }

    /// <summary>
    /// Builds a single schedule stored under "default", so Covers and every lookup succeed for any
    /// ticker. A null definition throws ArgumentNullException.
    /// </summary>
    public static MarketSchedule FromDefinition(TradingHoursDefinition? definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var schedules = new Dictionary<string, ProviderSchedule>(StringComparer.OrdinalIgnoreCase);
        TimeZoneInfo? timeZone = ResolveTimeZone(definition.TimeZone);
        if (timeZone is null)
            throw new InvalidDataException(
                $"Trading schedule {definition.Id} has unsupported timeZone '{definition.TimeZone}'.");

        var weeklyIntervals = (definition.Intervals?.Select(e => NormaliseInterval(e.StartSecond, e.EndSecond,
                $"Trading schedule {definition.Id} interval"))
            .ToList() ?? [])!;

        Dictionary<DateOnly, List<HolidayInterval>> holidays = new();
        if (definition.Holidays is not null)
        {
            foreach (TradingHoursHoliday holiday in definition.Holidays)
            {
                // Only the calendar date is kept; the time part and the DateTimeKind are dropped.
                DateOnly holidayDate = DateOnly.FromDateTime(holiday.Date);
                TimeZoneInfo? holidayTimeZone = string.IsNullOrWhiteSpace(holiday.TimeZone)
                    ? timeZone
                    : ResolveTimeZone(holiday.TimeZone);
                if (holidayTimeZone is null)
                    throw new InvalidDataException(
                        $"Trading schedule {definition.Id} holiday uses unsupported timeZone '{holiday.TimeZone}'.");

                // A missing bound becomes 0. Both missing gives 0/0, a full-day closure; start
                // missing with end 3600 gives the first hour of the day.
                int startSecond = holiday.StartSecond.GetValueOrDefault();
                int endSecond = holiday.EndSecond.GetValueOrDefault();
                ValidateHolidayInterval(startSecond, endSecond, $"Trading schedule {definition.Id} holiday");
                if (!holidays.TryGetValue(holidayDate, out List<HolidayInterval>? holidayQuotes))
                {
                    holidayQuotes = [];
                    holidays[holidayDate] = holidayQuotes;
                }

                holidayQuotes.Add(new HolidayInterval(startSecond, endSecond, holidayTimeZone, holiday.Note));
            }
        }

        schedules["default"] = new ProviderSchedule(timeZone, weeklyIntervals, holidays);
        return new MarketSchedule(schedules);
    }

    /// <summary>
    /// Returns true for every ticker once a "default" entry exists.
    /// </summary>
    public bool Covers(string providerTicker)
    {
        return _schedules.ContainsKey(providerTicker) || _schedules.ContainsKey("default");
    }

    public string? GetTimeZoneId(string providerTicker)
    {
        return TryGetSchedule(providerTicker, out ProviderSchedule? schedule) ? schedule!.TimeZone.Id : null;
    }

    /// <summary>
    /// Both ends of the range are inclusive and are compared with the stored local calendar dates,
    /// without conversion. Full-day closures report null seconds. Returns an empty list when no
    /// schedule applies.
    /// </summary>
    public IReadOnlyList<MarketScheduleHoliday> GetHolidays(string providerTicker, DateOnly from, DateOnly to)
    {
        if (!TryGetSchedule(providerTicker, out ProviderSchedule? schedule))
            return Array.Empty<MarketScheduleHoliday>();

        List<MarketScheduleHoliday> holidays = new();
        foreach ((DateOnly date, List<HolidayInterval> intervals) in schedule!.Holidays)
        {
            if (date < from || date > to)
                continue;

            foreach (HolidayInterval interval in intervals)
            {
                bool dayClosed = interval.StartSecond == 0 && interval.EndSecond == 0;
                holidays.Add(new MarketScheduleHoliday(
                    date,
                    dayClosed,
                    dayClosed ? null : interval.StartSecond,
                    dayClosed ? null : interval.EndSecond,
                    interval.TimeZone.Id,
                    interval.Name));
            }
        }

        // OrderBy is stable, so intervals on the same date keep the order in which they were
        // loaded.
        return holidays.OrderBy(e => e.Date).ToList();
    }

    /// <summary>
    /// Tries the exact ticker first, then falls back to "default".
    /// </summary>
    private bool TryGetSchedule(string providerTicker, out ProviderSchedule? schedule)
    {
        if (_schedules.TryGetValue(providerTicker, out schedule))
            return true;
        return _schedules.TryGetValue("default", out schedule);
    }

    /// <summary>
    /// Throws when no schedule applies, whereas GetHolidays returns an empty list in that case. A
    /// Local or Unspecified time is rejected rather than converted.
    /// </summary>
    public bool IsMarketOpen(string providerTicker, DateTime utcTime)
    {
        if (utcTime.Kind != DateTimeKind.Utc)
            throw new ArgumentException("UTC time is required.", nameof(utcTime));

        if (!_schedules.TryGetValue(providerTicker, out ProviderSchedule? schedule) &&
            !_schedules.TryGetValue("default", out schedule))
            throw new InvalidDataException($"CTrader schedule is required for market hours: {providerTicker}");

        // Convert the UTC time into the schedule's local time: the "second of the week" of that
        // local time is what selects the right market window.
        DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(utcTime, DateTimeKind.Utc),
            schedule!.TimeZone);
        // DayOfWeek.Sunday is 0, so the week starts at Sunday 00:00 local time. Monday 09:30 gives
        // 1*86400 + 34200 = 120600. Because endSecond cannot exceed 604800, a window that runs
        // from Saturday into Sunday must be split into two intervals.
        var secondOfWeek = (int)localTime.DayOfWeek * 86400 + (int)localTime.TimeOfDay.TotalSeconds;

        if (IsHoliday(schedule, utcTime))
            return false;

        foreach ((int startSecond, int endSecond) in schedule.WeeklyIntervals)
        {
            // Each interval includes its start second and excludes its end second.
            if (secondOfWeek >= startSecond && secondOfWeek < endSecond)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Holidays are keyed by the local date in their own zone, which can differ from the UTC date
    /// by one day either way. For that reason the method tries the UTC date and both of its
    /// neighbours. Each candidate must match the instant's local date in that holiday's zone
    /// exactly. For example, 23:00 UTC in a UTC+3 zone is 02:00 on the next local day, so only the
    /// next day's entry matches.
    /// </summary>
    private static bool IsHoliday(ProviderSchedule schedule, DateTime utcTime)
    {
        if (schedule.Holidays.Count == 0)
            return false;

        DateOnly localDate = DateOnly.FromDateTime(utcTime);

        // Check the day of this (UTC) date and the previous/next days to cover any
        // timezone-dependent holiday behaviour.
        for (var offset = -1; offset <= 1; offset++)
        {
            // Skips neighbours outside the DateOnly range, where FromDayNumber would throw.
            if (localDate.DayNumber + offset < DateOnly.MinValue.DayNumber ||
                localDate.DayNumber + offset > DateOnly.MaxValue.DayNumber)
                continue;

            var checkDate = DateOnly.FromDayNumber(localDate.DayNumber + offset);
            if (!schedule.Holidays.TryGetValue(checkDate, out List<HolidayInterval>? holidayQuotes))
                continue;

            foreach (HolidayInterval interval in holidayQuotes)
            {
                DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(utcTime, DateTimeKind.Utc),
                    interval.TimeZone);
                if (DateOnly.FromDateTime(localTime) != checkDate)
                    continue;

                var secondOfDay = (int)localTime.TimeOfDay.TotalSeconds;
                if (interval.StartSecond == 0 && interval.EndSecond == 0)
                    return true;
                // Partial closures include the start second and exclude the end second, measured
                // in the holiday's own zone.
                if (secondOfDay >= interval.StartSecond && secondOfDay < interval.EndSecond)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tries the id as given, then converts it from IANA to Windows form and tries again. A blank
    /// id, or one that neither lookup resolves, gives null, which each caller turns into an
    /// InvalidDataException.
    /// </summary>
    private static TimeZoneInfo? ResolveTimeZone(string? providerTimeZone)
    {
        if (string.IsNullOrWhiteSpace(providerTimeZone))
            return null;

        if (TimeZoneInfo.TryFindSystemTimeZoneById(providerTimeZone, out TimeZoneInfo? timeZone))
            return timeZone;

        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(providerTimeZone, out string? windowsId) &&
            TimeZoneInfo.TryFindSystemTimeZoneById(windowsId, out timeZone))
            return timeZone;

        return null;
    }

    /// <summary>
    /// WeeklyIntervals hold seconds since Sunday 00:00 in TimeZone. Holidays map a local calendar
    /// date to its closures.
    /// </summary>
    private sealed record ProviderSchedule(
        TimeZoneInfo TimeZone,
        List<(int StartSecond, int EndSecond)> WeeklyIntervals,
        Dictionary<DateOnly, List<HolidayInterval>> Holidays);

    /// <summary>
    /// StartSecond and EndSecond are seconds of the day in this interval's own TimeZone; 0/0 means
    /// the whole day.
    /// </summary>
    private sealed record HolidayInterval(int StartSecond, int EndSecond, TimeZoneInfo TimeZone, string? Name = null);

    /// <summary>
    /// Returns the pair unchanged once it passes the check. Start must lie in [0, 604800) and end
    /// in (start, 604800], so 0 to 604800 covers the whole week.
    /// </summary>
    private static (int StartSecond, int EndSecond) NormaliseInterval(int startSecond, int endSecond, string owner)
    {
        const int secondsPerWeek = 7 * 24 * 60 * 60;

        if (startSecond < 0 || startSecond >= secondsPerWeek || endSecond > secondsPerWeek ||
            endSecond <= startSecond)
            throw new InvalidDataException(
                $"{owner} startSecond '{startSecond}' and endSecond '{endSecond}' do not form a valid weekly range.");

        return (startSecond, endSecond);
    }

    /// <summary>
    /// Allows the 0/0 full-day marker; otherwise start must lie in [0, 86400) and end in (start,
    /// 86400].
    /// </summary>
    private static void ValidateHolidayInterval(int startSecond, int endSecond, string owner)
    {
        const int secondsPerDay = 24 * 60 * 60;

        if (startSecond == 0 && endSecond == 0)
            return;
        if (startSecond < 0 || startSecond >= secondsPerDay || endSecond > secondsPerDay ||
            endSecond <= startSecond)
            throw new InvalidDataException(
                $"{owner} startSecond '{startSecond}' and endSecond '{endSecond}' do not form a valid daily range.");
    }

    /// <summary>
    /// Shape of one element in the top-level JSON array read by Load.
    /// </summary>
    private sealed class CTraderScheduleEntry
    {
        [JsonPropertyName("symbolId")]
        public long SymbolId { get; set; }

        [JsonPropertyName("symbolName")]
        public string? SymbolName { get; set; }

        [JsonPropertyName("scheduleTimeZone")]
        public string? ScheduleTimeZone { get; set; }

        [JsonPropertyName("intervals")]
        public List<CTraderInterval>? Intervals { get; set; }

        [JsonPropertyName("holidays")]
        public List<CTraderHoliday>? Holidays { get; set; }
    }

    private sealed class CTraderInterval
    {
        [JsonPropertyName("startSecond")]
        public int StartSecond { get; set; }

        [JsonPropertyName("endSecond")]
        public int EndSecond { get; set; }
    }

    /// <summary>
    /// StartSecond and EndSecond follow the same 0/0 full-day convention as the holidays in
    /// FromDefinition.
    /// </summary>
    private sealed class CTraderHoliday
    {
        [JsonPropertyName("holidayId")]
        public int HolidayId { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("scheduleTimeZone")]
        public string? ScheduleTimeZone { get; set; }

        /// <summary>Day number since <see cref="DateTime.UnixEpoch" />.</summary>
        [JsonPropertyName("holidayDate")]
        public int HolidayDate { get; set; }

        [JsonPropertyName("startSecond")]
        public int StartSecond { get; set; }

        [JsonPropertyName("endSecond")]
        public int EndSecond { get; set; }
    }

    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(List<CTraderScheduleEntry>))]
    private partial class MarketScheduleJsonContext : JsonSerializerContext;
}
