/*
 * Classifies instants as US equity regular-session or extended-hours time by converting UTC
 * timestamps to New York local time and checking fixed clock boundaries plus a per-year table of
 * exception dates. GetExceptions builds that table the first time a year is requested: rule-based
 * closures first, then the hard-coded historical entries, then weekday early closes. The result is
 * cached as a frozen dictionary. IsInRegularSession consults that table, and the two date-label
 * helpers convert between UTC instants and New York calendar days. All state is static and shared,
 * and each cached table is never changed after it is built.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;

namespace WELVORO.Core.MarketData;

/// <summary>
/// US equity session classification in New York time:
///   • 09:30 ≤ t &lt; 16:00 on a trading day → regular session (early-close days end sooner)
///   • 04:00-09:30 or 16:00-20:00 → standard extended hours
/// Holidays, early closes and one-off closures are computed per year and cached.
/// </summary>
public static class UsEquityCalendarRules
{
    private static readonly TimeOnly RegularOpen = new(9, 30);
    private static readonly TimeOnly RegularClose = new(16, 0);
    private static readonly TimeOnly EarlyClose = new(13, 0);
    private static readonly TimeOnly ExtendedOpen = new(4, 0);
    private static readonly TimeOnly ExtendedClose = new(20, 0);
    /// <summary>
    /// Tries the IANA id first, then falls back to the Windows id, so the lookup works on either
    /// platform; being lazy, it runs only on first use.
    /// </summary>
    private static readonly Lazy<TimeZoneInfo> NewYorkZone = new(static () =>
        TimeZoneInfo.TryFindSystemTimeZoneById("America/New_York", out var zone) ? zone : TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"));

    /// <summary>
    /// One immutable table per year; a null Close marks a full-day closure, a non-null Close is the
    /// session's end time that day.
    /// </summary>
    private static readonly ConcurrentDictionary<int, FrozenDictionary<DateOnly, (string Label, TimeOnly? Close)>> ExceptionCache = new();

    public static IReadOnlyDictionary<DateOnly, (string Label, TimeOnly? Close)> GetExceptions(int year)
    {
        // The static factory depends only on the year, so if concurrent callers both run it, they
        // build equal tables and only one is kept.
        return ExceptionCache.GetOrAdd(year, static year =>
        {
            var dictionary = new Dictionary<DateOnly, (string Label, TimeOnly? Close)>();
            void AddClosure(DateOnly date, string label)
            {
                // The indexer overwrites, so a later rule or historical entry for the same date
                // replaces an earlier one.
                dictionary[date] = (label, null);
            }

            void AddEarlyClose(DateOnly date, string label)
            {
                if (IsWeekday(date))
                {
                    // TryAdd never replaces an existing entry, so a date already closed stays
                    // closed. For example, when the 25th of December is a Saturday, the observed
                    // closure on the 24th blocks the early close on the 24th.
                    dictionary.TryAdd(date, (label, EarlyClose));
                }
            }

            DateOnly newYear = new DateOnly(year, 1, 1);
            // Only a Sunday moves forward here; a Saturday first of January adds no closure for
            // that year.
            DateOnly newYearObserved = ((newYear.DayOfWeek == DayOfWeek.Sunday) ? newYear.AddDays(1) : newYear);
            AddClosure(newYearObserved, WELVORO.Core.Resources.StringTable.OJ());
            AddClosure(NthWeekday(year, 1, DayOfWeek.Monday, 3), WELVORO.Core.Resources.StringTable.Oj());
            AddClosure(NthWeekday(year, 2, DayOfWeek.Monday, 3), WELVORO.Core.Resources.StringTable.OK());
            AddClosure(GoodFriday(year), WELVORO.Core.Resources.StringTable.Ok());
            AddClosure(LastWeekday(year, 5, DayOfWeek.Monday), WELVORO.Core.Resources.StringTable.OL());
            // The observed 19th-of-June closure applies only from year 2022 on.
            if (year >= 2022)
            {
                AddClosure(ObservedDate(new DateOnly(year, 6, 19)), WELVORO.Core.Resources.StringTable.Ol());
            }

            AddClosure(ObservedDate(new DateOnly(year, 7, 4)), WELVORO.Core.Resources.StringTable.OM());
            AddClosure(NthWeekday(year, 9, DayOfWeek.Monday, 1), WELVORO.Core.Resources.StringTable.Om());
            DateOnly thanksgiving = NthWeekday(year, 11, DayOfWeek.Thursday, 4);
            AddClosure(thanksgiving, WELVORO.Core.Resources.StringTable.ON());
            AddClosure(ObservedDate(new DateOnly(year, 12, 25)), WELVORO.Core.Resources.StringTable.On());

            // Historical entries are applied after the rule-based closures so that they override
            // any rule result on the same date.
            foreach (var (date, exception) in from entry in HistoricalClosures
                                              where entry.Key.Year == year
                                              select entry)
            {
                dictionary[date] = exception;
            }

            // Early closes come last so that TryAdd leaves every closure and historical entry in
            // place.
            AddEarlyClose(thanksgiving.AddDays(1), WELVORO.Core.Resources.StringTable.OO());
            AddEarlyClose(new DateOnly(year, 12, 24), WELVORO.Core.Resources.StringTable.Oo());
            DateOnly julyThird = new DateOnly(year, 7, 3);
            // Before 2013, a 3rd of July falling on a Wednesday gets no early close; every other
            // year's 3rd of July is considered, subject to the weekday and TryAdd checks.
            if (year >= 2013 || julyThird.DayOfWeek != DayOfWeek.Wednesday)
            {
                AddEarlyClose(julyThird, WELVORO.Core.Resources.StringTable.OP());
            }

            return dictionary.ToFrozenDictionary();
        });
    }

    /// <summary>
    /// Field initializers run before this body, so EarlyClose is already set when it is used below.
    /// </summary>
    static UsEquityCalendarRules()
    {
        Dictionary<DateOnly, (string Label, TimeOnly? Close)> closures = new Dictionary<DateOnly, (string, TimeOnly?)>();
        closures[new DateOnly(2001, 9, 11)] = (WELVORO.Core.Resources.StringTable.Op(), null);
        closures[new DateOnly(2001, 9, 12)] = (WELVORO.Core.Resources.StringTable.Op(), null);
        closures[new DateOnly(2001, 9, 13)] = (WELVORO.Core.Resources.StringTable.Op(), null);
        closures[new DateOnly(2001, 9, 14)] = (WELVORO.Core.Resources.StringTable.Op(), null);
        closures[new DateOnly(2002, 7, 5)] = (WELVORO.Core.Resources.StringTable.OQ(), EarlyClose);
        closures[new DateOnly(2003, 12, 26)] = (WELVORO.Core.Resources.StringTable.Oq(), EarlyClose);
        closures[new DateOnly(2004, 6, 11)] = (WELVORO.Core.Resources.StringTable.OR(), null);
        // Unlike other entries, this one carries a close that is neither null nor EarlyClose;
        // IsInRegularSession treats any non-null Close as that day's end time.
        closures[new DateOnly(2005, 6, 1)] = (WELVORO.Core.Resources.StringTable.Or(), new TimeOnly(15, 56));
        closures[new DateOnly(2007, 1, 2)] = (WELVORO.Core.Resources.StringTable.OS(), null);
        closures[new DateOnly(2012, 10, 29)] = (WELVORO.Core.Resources.StringTable.Os(), null);
        closures[new DateOnly(2012, 10, 30)] = (WELVORO.Core.Resources.StringTable.Os(), null);
        closures[new DateOnly(2018, 12, 5)] = (WELVORO.Core.Resources.StringTable.OT(), null);
        closures[new DateOnly(2025, 1, 9)] = (WELVORO.Core.Resources.StringTable.OT(), null);
        HistoricalClosures = closures;
    }

    private static readonly IReadOnlyDictionary<DateOnly, (string Label, TimeOnly? Close)> HistoricalClosures;

    public static DateTime GetNewYorkDateLabel(DateTime timestampUtc)
    {
        // Returns midnight of the New York calendar day, tagged as Utc kind so that it compares as
        // a plain date label, not as a local instant.
        return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(timestampUtc, NewYorkZone.Value).Date, DateTimeKind.Utc);
    }

    public static DateTime GetNewYorkMidnightUtc(DateTime dateLabel)
    {
        // Reverses GetNewYorkDateLabel by treating the label as New York midnight and converting
        // it, so the UTC hour depends on daylight saving: 05:00 in standard time and 04:00 in
        // daylight time.
        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dateLabel.Date, DateTimeKind.Unspecified), NewYorkZone.Value);
    }

    public static bool IsInRegularSession(DateTime timestampUtc)
    {
        DateTime dateTime = TimeZoneInfo.ConvertTimeFromUtc(timestampUtc, NewYorkZone.Value);
        DateOnly date = DateOnly.FromDateTime(dateTime);
        TimeOnly time = TimeOnly.FromDateTime(dateTime);
        if (!IsWeekday(date))
        {
            return false;
        }

        if (time < RegularOpen)
        {
            return false;
        }

        if (time >= RegularClose)
        {
            return false;
        }

        // The lookup uses the New York date's year, so a UTC instant late on the 31st of December
        // can fall under the next year's table.
        if (GetExceptions(date.Year).TryGetValue(date, out var value))
        {
            TimeOnly? close = value.Close;
            if (!close.HasValue)
            {
                return false;
            }

            // Early-close days end exclusively at their Close; with a 13:00 close, 12:59 is in
            // session and 13:00 is not.
            return time < close.GetValueOrDefault();
        }

        return true;
    }

    public static bool IsInStandardExtendedHours(DateTime timestampUtc)
    {
        // Checks only the New York clock time, with no weekday or exception lookup. 04:00 and
        // 09:29 return true, 09:30 returns false, 16:00 returns true and 20:00 returns false.
        TimeOnly time = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(timestampUtc, NewYorkZone.Value));
        if (time < ExtendedOpen)
        {
            return false;
        }

        if (time < RegularOpen)
        {
            return true;
        }

        if (time < RegularClose)
        {
            return false;
        }

        return time < ExtendedClose;
    }

    public static bool IsWeekday(DateOnly date)
    {
        DayOfWeek day = date.DayOfWeek;
        return day != DayOfWeek.Saturday && day != DayOfWeek.Sunday;
    }

    /// <summary>
    /// Shifts a Sunday holiday to Monday and a Saturday holiday to Friday; other days are returned
    /// unchanged.
    /// </summary>
    private static DateOnly ObservedDate(DateOnly date)
    {
        DayOfWeek day = date.DayOfWeek;
        if (day == DayOfWeek.Sunday)
        {
            return date.AddDays(1);
        }

        if (day == DayOfWeek.Saturday)
        {
            return date.AddDays(-1);
        }

        return date;
    }

    private static DateOnly NthWeekday(int year, int month, DayOfWeek dayOfWeek, int nth)
    {
        DateOnly dateOnly = new DateOnly(year, month, 1);
        // Adds the days to the first matching weekday, then whole weeks. If the 1st is a Friday
        // (5) and Thursday (4) is wanted with nth 4, the offset is (4-5+7)%7 = 6 plus 21, giving
        // the 28th.
        return dateOnly.AddDays((((int)dayOfWeek - (int)dateOnly.DayOfWeek + 7) % 7) + (7 * (nth - 1)));
    }

    private static DateOnly LastWeekday(int year, int month, DayOfWeek dayOfWeek)
    {
        DateOnly dateOnly = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        // Steps back from the last day of the month to the wanted weekday. If the 31st is a Friday
        // (5) and Monday (1) is wanted, it steps back (5-1+7)%7 = 4 days to the 27th.
        return dateOnly.AddDays(-(((int)dateOnly.DayOfWeek - (int)dayOfWeek + 7) % 7));
    }

    private static DateOnly GoodFriday(int year)
    {
        // Integer arithmetic yields the Gregorian Easter Sunday. For year 2024 it gives golden 10,
        // century 20, epact 4, weekday 5 and adjustment 0, so the sum 123 gives month 123/31 = 3
        // and day 123%31+1 = 31.
        int golden = year % 19;
        int century = year / 100;
        int yearOfCentury = year % 100;
        int centuryQuarter = century / 4;
        int centuryRemainder = century % 4;
        int correctionF = (century + 8) / 25;
        int correctionG = (century - correctionF + 1) / 3;
        int epact = ((19 * golden) + century - centuryQuarter - correctionG + 15) % 30;
        int yearQuarter = yearOfCentury / 4;
        int yearRemainder = yearOfCentury % 4;
        int weekday = ((32 + (2 * centuryRemainder) + (2 * yearQuarter)) - epact - yearRemainder) % 7;
        int adjustment = (golden + (11 * epact) + (22 * weekday)) / 451;
        int month = (epact + weekday - 7 * adjustment + 114) / 31;
        int day = (epact + weekday - 7 * adjustment + 114) % 31 + 1;
        // Good Friday is two days before the computed Easter Sunday; AddDays carries the result
        // back into the prior month when needed.
        return new DateOnly(year, month, day).AddDays(-2);
    }
}
