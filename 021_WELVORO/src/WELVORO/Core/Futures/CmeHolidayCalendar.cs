using System.Collections.Concurrent;

namespace WELVORO.Core.Futures;

/// <summary>
/// CME Group holiday calendar with early-close information per product group.
/// <para>
/// Full closures (New Year's Day, Good Friday, Christmas) and the US federal holidays on which
/// Globex trades a shortened session are derived by rule for every year from
/// <see cref="FirstModelledYear"/> to <see cref="LastModelledYear"/>. Grain products are closed
/// on all of these days. Energy and metals close early at 1:30 p.m. CT, and all other groups
/// close early at 12:00 noon CT. The day after Thanksgiving, and for non-grain groups Christmas
/// Eve and July 3 on Monday to Thursday, add early closes. Dated per-group segment closures
/// (<see cref="SpecialClosures"/>) override the rule-based rows.
/// </para>
/// <para>Results are cached per product group and year and are safe to read from several threads.</para>
/// </summary>
public static class CmeHolidayCalendar
{
    /// <summary>First calendar year covered by the rules below.</summary>
    public const int FirstModelledYear = 2000;

    /// <summary>
    /// Last calendar year covered by <see cref="GlobexHolidays"/> and <see cref="GrainHolidays"/>:
    /// two years past the current UTC year, capped at <see cref="LastModelledYear"/>.
    /// </summary>
    public static int DefinitionLastYear { get; }

    /// <summary>Last calendar year for which holidays are produced.</summary>
    public const int LastModelledYear = 2099;

    /// <summary>First calendar year covered by <see cref="GlobexHolidays"/> and <see cref="GrainHolidays"/>.</summary>
    public const int DefinitionFirstYear = 2000;

    // ---------------------------------------------------------------- SESSION CLOCK TIMES

    private static readonly TimeSpan MorningEarlyCloseTime = TimeSpan.FromHours(12);       // 12:00 noon CT — holiday early close for all groups but energy and metals
    private static readonly TimeSpan QuarterPastNoonCloseTime = new(12, 15, 0);            // 12:15 p.m. CT — day after Thanksgiving, Christmas Eve, July 3
    private static readonly TimeSpan GrainsBlackFridayCloseTime = new(12, 5, 0);           // 12:05 p.m. CT — grains on the day after Thanksgiving
    private static readonly TimeSpan HalfHourCloseTime = new(13, 30, 0);                   // 1:30 p.m. CT — energy and metals holiday early close

    // ----------------------------------------------------------------

    private static readonly ConcurrentDictionary<(CmeProductGroup Group, int Year), CmeHoliday[]> HolidayCache = new();
    private static readonly ConcurrentDictionary<int, HashSet<DateOnly>> ExchangeHolidayCache = new();

    /// <summary>
    /// This list is built during type initialization. The time fields it uses
    /// (MorningEarlyCloseTime, QuarterPastNoonCloseTime) must stay declared above it. Otherwise
    /// they would still be zero when the closures are built.
    /// </summary>
    private static readonly IReadOnlyList<CmeSpecialClosure> SpecialClosureList =
    [
        Closure(CmeProductGroup.EquityIndex,  2007, 1, 2, null, "New Year's Day observed (equities, FX, rates, index segments)"),
        Closure(CmeProductGroup.ForeignExchange, 2007, 1, 2, MorningEarlyCloseTime, "New Year's Day observed (equities, FX, rates, index segments)"),

        Closure(CmeProductGroup.EquityIndex, 2012, 10, 29, new TimeSpan(8, 15, 0),  "Shortened day and segment closures (equity, FX, rates, index segments)"),
        Closure(CmeProductGroup.InterestRate, 2012, 10, 29, new TimeSpan(11, 0, 0),   "Shortened day and segment closures for early market open (interest rates specifically)"),
        Closure(CmeProductGroup.EquityIndex,  2012, 10, 30, new TimeSpan(8, 15, 0),  "Shortened day and segment closures (equity, FX, rates, index segments)"),

        Closure(CmeProductGroup.EquityIndex,  2018, 12, 5, new TimeSpan(8, 30, 0), "Modified hours: equity index closed at 8:30 a.m. CT; FX, rate segments all day"),
        Closure(CmeProductGroup.InterestRate, 2018, 12, 5, null,                            "Modified hours: equity index closed at 8:30 a.m. CT; FX, rate segments all day"),

        Closure(CmeProductGroup.EquityIndex,  2025, 1, 9, new TimeSpan(8, 30, 0), "National Day of Mourning (Carter): equity/FX 8:30–1:45 CT"),
        Closure(CmeProductGroup.InterestRate, 2025, 1, 9, QuarterPastNoonCloseTime, "National Day of Mourning (Carter): equity/FX 8:30–1:45 CT"),
        Closure(CmeProductGroup.Grains,       2025, 1, 9, QuarterPastNoonCloseTime, "National Day of Mourning (Carter): equity/FX 8:30–1:45 CT"),
    ];

    private static readonly IReadOnlyList<CmeHoliday> GlobexHolidayList;
    private static readonly IReadOnlyList<CmeHoliday> GrainHolidayList;

    /// <summary>
    /// Field initializers run before this body, so SpecialClosureList and both caches are already
    /// set when GetHolidays runs below. DefinitionLastYear is read from the clock once, when the
    /// type is first used, and stays fixed for the life of the process.
    /// </summary>
    static CmeHolidayCalendar()
    {
        // The definition runs two years past the current UTC year.
        DefinitionLastYear = Math.Min(LastModelledYear, DateTime.UtcNow.Year + 2);

        GlobexHolidayList = GetHolidays(CmeProductGroup.Globex, FirstModelledYear, DefinitionLastYear);
        GrainHolidayList = GetHolidays(CmeProductGroup.Grains, FirstModelledYear, DefinitionLastYear);
    }

    /// <summary>Dated per-group segment closures and modified sessions that override the rule-based rows.</summary>
    public static IReadOnlyList<CmeSpecialClosure> SpecialClosures => SpecialClosureList;

    /// <summary>Globex holidays from <see cref="DefinitionFirstYear"/> through <see cref="DefinitionLastYear"/>.</summary>
    public static IReadOnlyList<CmeHoliday> GlobexHolidays => GlobexHolidayList;

    /// <summary>Grain holidays from <see cref="DefinitionFirstYear"/> through <see cref="DefinitionLastYear"/>.</summary>
    public static IReadOnlyList<CmeHoliday> GrainHolidays => GrainHolidayList;

    #region Public API

    /// <summary>
    /// CME holidays for a product group in a given calendar year, including group-specific
    /// segment closures. Years outside the modelled range return an empty list.
    /// </summary>
    public static IReadOnlyList<CmeHoliday> GetHolidays(CmeProductGroup group, int year)
    {
        // Out-of-range years never reach the cache, which therefore holds at most one entry per
        // group per modelled year.
        if (year is < FirstModelledYear or > LastModelledYear)
            return [];

        // Every caller asking for the same group and year gets the same array. The results depend
        // only on the key, so the factory running twice under contention gives equal rows.
        return HolidayCache.GetOrAdd((group, year), static key => BuildHolidays(key.Group, key.Year));
    }

    /// <summary>CME holidays for a product group over an inclusive year range.</summary>
    public static IReadOnlyList<CmeHoliday> GetHolidays(CmeProductGroup group, int fromYear, int toYear)
    {
        var all = new List<CmeHoliday>();
        // Both bounds are clamped to the modelled range. When fromYear is greater than toYear, the
        // loop does not run and the list is empty.
        for (int y = Math.Max(fromYear, FirstModelledYear); y <= Math.Min(toYear, LastModelledYear); y++)
            all.AddRange(GetHolidays(group, y));
        return all;
    }

    /// <summary>Holiday/early-close entry for <paramref name="tradingDate"/> under a product group, or <c>null</c> if the date is a normal session.</summary>
    public static CmeHoliday? Find(CmeProductGroup group, DateOnly tradingDate)
    {
        // Observed dates never leave their calendar year, so searching by tradingDate.Year finds
        // every row. A Saturday New Year's Day adds no row at all.
        foreach (var holiday in GetHolidays(group, tradingDate.Year))
            if (holiday.TradingDate == tradingDate)
                return holiday;

        return null;
    }

    /// <summary>
    /// True when the Globex platform is fully closed on the trading date. Use <see cref="Find"/>
    /// for product-group closures and early closes.
    /// </summary>
    public static bool IsGlobexClosed(DateOnly tradingDate)
    {
        // Early closes and normal sessions both give false here.
        return Find(CmeProductGroup.Globex, tradingDate)?.Kind == CmeHolidayKind.Closed;
    }

    /// <summary>
    /// True when <paramref name="date"/> is an exchange holiday in the modelled range — a full
    /// closure or a federal holiday with a shortened session.
    /// </summary>
    public static bool IsExchangeHoliday(DateOnly date)
    {
        // Outside the modelled range every weekday counts as a business day.
        if (date.Year is < FirstModelledYear or > LastModelledYear)
            return false;

        // This set uses the exchange holidays only, the same for every group. Shortened federal
        // holidays count, but the day after Thanksgiving, Christmas Eve, July 3 and special
        // closures do not.
        return ExchangeHolidayCache.GetOrAdd(date.Year, static year => GetExchangeHolidays(year).Select(h => h.Date).ToHashSet())
            .Contains(date);
    }

    /// <summary>
    /// True when <paramref name="date"/> is a weekday that is not an exchange holiday.
    /// </summary>
    public static bool IsBusinessDay(DateOnly date)
    {
        var dow = date.DayOfWeek;
        if (dow == DayOfWeek.Saturday || dow == DayOfWeek.Sunday)
            return false;

        return !IsExchangeHoliday(date);
    }

    /// <summary>
    /// The business day <paramref name="count"/> business days before <paramref name="date"/>.
    /// <paramref name="date"/> itself is never counted.
    /// </summary>
    public static DateOnly BusinessDaysBefore(DateOnly date, int count)
    {
        // count must be at least 1. Each step skips weekends and holidays. For example, from Tue
        // 2025-01-21 with count 1: Jan 20 is MLK Day and Jan 19–18 are the weekend, so the result
        // is Fri Jan 17.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        var current = date;
        for (int remaining = count; remaining > 0; remaining--)
        {
            current = current.AddDays(-1);
            while (!IsBusinessDay(current))
                current = current.AddDays(-1);
        }

        return current;
    }

    /// <summary>
    /// On or before <paramref name="date"/>, the nearest business day. The same date is
    /// returned when it is already a business day.
    /// </summary>
    public static DateOnly OnOrPreviousBusinessDay(DateOnly date)
    {
        var current = date;
        while (!IsBusinessDay(current))
            current = current.AddDays(-1);

        return current;
    }

    /// <summary>
    /// Latest business day in a month.
    /// </summary>
    public static DateOnly LastBusinessDayOfMonth(int year, int month)
    {
        // For example, March 2024: the 31st is Sunday, the 30th is Saturday and the 29th is Good
        // Friday, so the result is Thu Mar 28.
        var monthEnd = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        return OnOrPreviousBusinessDay(monthEnd);
    }

    /// <summary>Gregorian Easter Sunday (anonymous Gregorian computus).</summary>
    public static DateOnly EasterSunday(int year)
    {
        // Integer division truncation is part of the formula. For 2024: a=10, h=4, l=5, m=0,
        // giving n=3, o=31, so Easter is March 31.
        int a = year % 19;
        int b = year / 100;
        int c = year % 100;
        int d = b / 4;
        int e = b % 4;
        int f = (b + 8) / 25;
        int g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4;
        int k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        int n = (h + l - 7 * m + 114) / 31;
        int o = ((h + l - 7 * m + 114) % 31) + 1;

        return new DateOnly(year, n, o);
    }

    /// <summary>Good Friday date (Easter Sunday minus two days).</summary>
    public static DateOnly GoodFriday(int year) => EasterSunday(year).AddDays(-2);
    #endregion

    #region Holiday data

    /// <summary>
    /// Exchange holidays of a year with their observed dates. <c>IsClosed</c> marks full
    /// closures; the other days trade a shortened session.
    /// </summary>
    private static IEnumerable<(DateOnly Date, string Name, bool IsClosed)> GetExchangeHolidays(int year)
    {
        var newYear = new DateOnly(year, 1, 1);
        if (newYear.DayOfWeek == DayOfWeek.Sunday)
            yield return (newYear.AddDays(1), "New Year's Day (observed)", true);
        else if (newYear.DayOfWeek != DayOfWeek.Saturday)
            yield return (newYear, "New Year's Day", true);

        yield return (FirstWeekday(year, 1, DayOfWeek.Monday, 3), "Martin Luther King Jr. Day", false);
        yield return (FirstWeekday(year, 2, DayOfWeek.Monday, 3), "Washington's Birthday", false);
        yield return (GoodFriday(year), "Good Friday", true);
        yield return (LastWeekday(year, 5, DayOfWeek.Monday), "Memorial Day", false);

        // Juneteenth is only produced from 2022 onward.
        if (year >= 2022)
            yield return Observed(new DateOnly(year, 6, 19), "Juneteenth National Independence Day", false);

        yield return Observed(new DateOnly(year, 7, 4), "Independence Day", false);
        yield return (FirstWeekday(year, 9, DayOfWeek.Monday), "Labor Day", false);
        yield return (FirstWeekday(year, 11, DayOfWeek.Thursday, 4), "Thanksgiving Day", false);
        // Observed keeps the closed flag, so a weekend Christmas moves its full closure to Friday
        // Dec 24 or Monday Dec 26.
        yield return Observed(new DateOnly(year, 12, 25), "Christmas Day", true);
    }

    /// <summary>
    /// Holiday rows of a product group for one year: exchange holidays, the early closes around
    /// Thanksgiving, Christmas and Independence Day, then the group's special closures.
    /// </summary>
    private static CmeHoliday[] BuildHolidays(CmeProductGroup group, int year)
    {
        bool grains = group == CmeProductGroup.Grains;
        // Exchange holidays go in first. AddEarlyClose then leaves those rows alone, and the
        // special closures are written last with the indexer, so they replace whatever row the
        // date already has.
        Dictionary<DateOnly, CmeHoliday> result = [];

        // Grains close on every exchange holiday; the other groups close early unless the holiday is a full closure.
        foreach (var (observed, name, isClosed) in GetExchangeHolidays(year))
            result[observed] = grains || isClosed
                ? new CmeHoliday(observed, CmeHolidayKind.Closed, null, name)
                : new CmeHoliday(observed, CmeHolidayKind.EarlyClose, EarlyCloseTime(group), name);

        var thanksgiving = FirstWeekday(year, 11, DayOfWeek.Thursday, 4);
        // Grains get a different close time on this day, but they still get an early close rather
        // than a closure.
        AddEarlyClose(result, thanksgiving.AddDays(1), grains ? GrainsBlackFridayCloseTime : QuarterPastNoonCloseTime, "Day after Thanksgiving");

        if (!grains)
        {
            var christmasEve = new DateOnly(year, 12, 24);
            // A Friday Christmas Eve happens only when Christmas falls on Saturday. That Friday
            // already carries the observed Christmas closure.
            if (christmasEve.DayOfWeek is >= DayOfWeek.Monday and <= DayOfWeek.Thursday)
                AddEarlyClose(result, christmasEve, QuarterPastNoonCloseTime, "Christmas Eve");

            var independenceDayEve = new DateOnly(year, 7, 3);
            if (independenceDayEve.DayOfWeek is >= DayOfWeek.Monday and <= DayOfWeek.Thursday)
                AddEarlyClose(result, independenceDayEve, QuarterPastNoonCloseTime, "Independence Day eve");
        }

        // --- Per-product-group segment closures. ---
        if (group != CmeProductGroup.Globex)
            SpecialClosureList
                .Where(s => s.Group == group && s.Holiday.TradingDate.Year == year)
                .ToList()
                .ForEach(s => result[s.Holiday.TradingDate] = s.Holiday);

        // Rows are returned in date order.
        return result.Values.OrderBy(h => h.TradingDate).ToArray();
    }

    /// <summary>Holiday early-close time of a product group: 1:30 p.m. CT for energy and metals, 12:00 noon CT otherwise.</summary>
    private static TimeSpan EarlyCloseTime(CmeProductGroup group) =>
        group == CmeProductGroup.EnergyMetals ? HalfHourCloseTime : MorningEarlyCloseTime;

    /// <summary>
    /// A null closeTime makes a full closure. Any value makes an early close at that time.
    /// </summary>
    private static CmeSpecialClosure Closure(CmeProductGroup group, int y, int m, int d, TimeSpan? closeTime, string reason)
    {
        var date = new DateOnly(y, m, d);
        var h = closeTime.HasValue
            ? new CmeHoliday(date, CmeHolidayKind.EarlyClose, closeTime, reason)
            : new CmeHoliday(date, CmeHolidayKind.Closed, null, reason);
        return new CmeSpecialClosure(group, h);
    }

    /// <summary>Adds an early close unless the date already has a row.</summary>
    private static void AddEarlyClose(Dictionary<DateOnly, CmeHoliday> result, DateOnly date, TimeSpan closeTime, string reason)
    {
        if (!result.ContainsKey(date))
            result[date] = new CmeHoliday(date, CmeHolidayKind.EarlyClose, closeTime, reason);
    }

    /// <summary>Nth occurrence of a weekday in a month (e.g. 3rd Monday of January).</summary>
    private static DateOnly FirstWeekday(int year, int month, DayOfWeek day, int nth = 1)
    {
        var first = new DateOnly(year, month, 1);
        // The +7 keeps the left side non-negative before %. For example, Jan 2025 starts on
        // Wednesday (3), so for Monday (1): (1-3+7)%7=5 gives Jan 6, and nth=3 adds 14 to give Jan
        // 20.
        int offset = ((int)day - (int)first.DayOfWeek + 7) % 7;
        return first.AddDays(offset + 7 * (nth - 1));
    }

    private static DateOnly LastWeekday(int year, int month, DayOfWeek day)
    {
        var last = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        // For example, May 31 2026 is Sunday (0), so for Monday (1): (0-1+7)%7=6 gives May 25.
        int offset = ((int)last.DayOfWeek - (int)day + 7) % 7;
        return last.AddDays(-offset);
    }

    /// <summary>Moves a Saturday holiday to Friday and a Sunday holiday to Monday, marking the name as observed.</summary>
    private static (DateOnly Date, string Name, bool IsClosed) Observed(DateOnly date, string name, bool isClosed) =>
        date.DayOfWeek switch
        {
            DayOfWeek.Saturday => (date.AddDays(-1), name + " (observed)", isClosed),
            DayOfWeek.Sunday => (date.AddDays(1), name + " (observed)", isClosed),
            _ => (date, name, isClosed),
        };

    #endregion
}
