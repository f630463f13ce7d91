/*
 * Decides whether a CME product group is trading at a given UTC instant, and publishes one static
 * trading-hours definition per group. GetClosureReason converts the instant to Chicago time and
 * checks it against a weekly session table: Globex hours, or the split Grains evening and day
 * sessions. Times that fall inside a session are then checked against holiday windows from
 * CmeHolidayCalendar. Build turns the same calendar rules into date-keyed holiday entries for the
 * exported definitions. GetClosureReason reads the calendar directly and never reads those
 * definitions.
 */
using WELVORO.Core.Models;

namespace WELVORO.Core.Futures;

public static partial class CmeTradingHoursDefinitions
{
    /// <summary>
    /// All times here are seconds, either from Chicago midnight or from Sunday midnight. A week
    /// offset is DayOfWeek times this value plus the second of the day.
    /// </summary>
    private const int SecondsPerDay = 86_400;
    /// <summary>
    /// 17:00 Chicago is 61,200 seconds. Besides opening each Globex session, it is the hour at
    /// which non-Grains groups resume after a holiday.
    /// </summary>
    private const int SundayStart = 17 * 3_600;
    private const int WeekdayClose = 16 * 3_600;
    /// <summary>
    /// 19:00 is both the Grains evening open and the Grains resume time after a holiday.
    /// </summary>
    private const int GrainsEveningStart = 19 * 3_600;
    private const int GrainsMorningClose = 7 * 3_600 + 45 * 60;
    private const int GrainsDayStart = 8 * 3_600 + 30 * 60;
    private const int GrainsDayClose = 13 * 3_600 + 20 * 60;

    /// <summary>
    /// Static initializers in a file run in textual order, so these lists must stay above the
    /// properties whose Build calls read them.
    /// </summary>
    private static readonly IReadOnlyList<TradingHoursInterval> GlobexIntervals = BuildGlobexIntervals();
    private static readonly IReadOnlyList<TradingHoursInterval> GrainIntervals = BuildGrainIntervals();

    /// <summary>
    /// Each definition is built once, on first use of the class, from the holiday calendar.
    /// </summary>
    public static TradingHoursDefinition CmeGlobex { get; } =
        Build(CmeProductGroup.Globex, GlobexId, GlobexName);

    public static TradingHoursDefinition CmeGlobexEquity { get; } =
        Build(CmeProductGroup.EquityIndex, EquityIndexId, EquityIndexName);

    public static TradingHoursDefinition CmeGlobexRates { get; } =
        Build(CmeProductGroup.InterestRate, InterestRateId, InterestRateName);

    public static TradingHoursDefinition CmeGlobexFx { get; } =
        Build(CmeProductGroup.ForeignExchange, ForeignExchangeId, ForeignExchangeName);

    public static TradingHoursDefinition CmeGlobexEnergyMetals { get; } =
        Build(CmeProductGroup.EnergyMetals, EnergyMetalsId, EnergyMetalsName);

    public static TradingHoursDefinition CbotGrains { get; } =
        Build(CmeProductGroup.Grains, GrainsId, GrainsName);

    /// <summary>
    /// This must follow the six properties, or it would capture them before they are set. Sorting
    /// by Id with ordinal comparison gives a stable order that does not depend on culture.
    /// </summary>
    public static IReadOnlyList<TradingHoursDefinition> All { get; } =
        new[] { CbotGrains, CmeGlobex, CmeGlobexEnergyMetals, CmeGlobexEquity, CmeGlobexFx, CmeGlobexRates }
            .OrderBy(d => d.Id, StringComparer.Ordinal)
            .ToArray();

    public static bool IsBuiltInId(string? id) => TryGet(id, out _);

    public static bool TryGet(string? id, out TradingHoursDefinition? definition)
    {
        if (!TryGetGroup(id, out CmeProductGroup group))
        {
            definition = null;
            return false;
        }
        definition = ForGroup(group);
        return true;
    }

    /// <summary>
    /// On failure the out value is Globex, not a sentinel, so callers must check the return value.
    /// A blank or null id fails at once. Any other id is trimmed and matched without regard to case
    /// against IdOf for each enum value, and the first match wins.
    /// </summary>
    public static bool TryGetGroup(string? id, out CmeProductGroup group)
    {
        group = CmeProductGroup.Globex;
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }
        string trimmed = id.Trim();
        foreach (CmeProductGroup candidate in Enum.GetValues<CmeProductGroup>())
        {
            if (string.Equals(trimmed, IdOf(candidate), StringComparison.OrdinalIgnoreCase))
            {
                group = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The default arm maps Globex, and any value not listed, to CmeGlobex. It never throws.
    /// </summary>
    public static TradingHoursDefinition ForGroup(CmeProductGroup group) => group switch
    {
        CmeProductGroup.EquityIndex => CmeGlobexEquity,
        CmeProductGroup.InterestRate => CmeGlobexRates,
        CmeProductGroup.ForeignExchange => CmeGlobexFx,
        CmeProductGroup.EnergyMetals => CmeGlobexEnergyMetals,
        CmeProductGroup.Grains => CbotGrains,
        _ => CmeGlobex
    };

    public static string IdOf(CmeProductGroup group) => group switch
    {
        CmeProductGroup.EquityIndex => EquityIndexId,
        CmeProductGroup.InterestRate => InterestRateId,
        CmeProductGroup.ForeignExchange => ForeignExchangeId,
        CmeProductGroup.EnergyMetals => EnergyMetalsId,
        CmeProductGroup.Grains => GrainsId,
        _ => GlobexId
    };

    public static bool IsOpen(CmeProductGroup group, DateTime utc) => GetClosureReason(group, utc) == null;

    /// <summary>
    /// Returns null when open. Otherwise it returns OutsideSessionReason or the note of the first
    /// holiday window that matches. Holidays are checked only inside regular sessions, so a weekend
    /// time reports the session reason even on a holiday date.
    /// </summary>
    public static string? GetClosureReason(CmeProductGroup group, DateTime utc)
    {
        DateTime chicago = CmeGlobexSession.ToChicago(utc);
        // Fractional seconds are truncated, so 15:59:59.9 still counts as 15:59:59 and is open.
        int secondOfDay = (int)chicago.TimeOfDay.TotalSeconds;
        // Example: Monday 10:00 is 86,400 + 36,000 = 122,400. That lies in the first Globex
        // interval [61,200, 144,000). Saturday is 518,400 or more, which is past the last interval
        // end of 489,600, so it is always closed.
        int weekSecond = (int)chicago.DayOfWeek * SecondsPerDay + secondOfDay;
        IReadOnlyList<TradingHoursInterval> intervals =
            group == CmeProductGroup.Grains ? GrainIntervals : GlobexIntervals;

        bool inSession = false;
        foreach (TradingHoursInterval interval in intervals)
        {
            if (weekSecond >= interval.StartSecond && weekSecond < interval.EndSecond)
            {
                inSession = true;
                break;
            }
        }
        if (!inSession)
        {
            return OutsideSessionReason;
        }

        // Holiday windows are keyed by the Chicago calendar date, and their seconds are compared
        // with the second of the day, not the week.
        DateOnly date = DateOnly.FromDateTime(chicago);
        foreach ((int StartSecond, int EndSecond, string Note) closure in GetClosureWindows(group, date))
        {
            if (secondOfDay >= closure.StartSecond && secondOfDay < closure.EndSecond)
            {
                return closure.Note;
            }
        }
        return null;
    }

    /// <summary>
    /// Yields up to two windows for one date. The first covers the evening before a full holiday.
    /// The second covers the holiday date itself, either from the early close or from midnight,
    /// until the resume time.
    /// </summary>
    private static IEnumerable<(int StartSecond, int EndSecond, string Note)> GetClosureWindows(
        CmeProductGroup group,
        DateOnly date)
    {
        int resumeSecond = ResumeSecond(group);
        CmeHoliday? next = CmeHolidayCalendar.Find(group, date.AddDays(1));
        // Only full closures shut the evening before. An early close leaves the previous evening
        // session open.
        if (next is not null && next.Kind != CmeHolidayKind.EarlyClose)
        {
            yield return (resumeSecond, SecondsPerDay, next.Name);
        }
        CmeHoliday? current = CmeHolidayCalendar.Find(group, date);
        if (current is not null)
        {
            // Example for Globex: a full holiday gives 0 to 61,200, closed until 17:00. An early
            // close at 12:00 gives 43,200 to 61,200. EarlyCloseLocal must be set for early-close
            // holidays, or .Value throws.
            yield return current.Kind == CmeHolidayKind.EarlyClose
                ? (Seconds(current.EarlyCloseLocal!.Value), resumeSecond, current.Name + EarlyCloseTag)
                : (0, resumeSecond, current.Name);
        }
    }

    private static int ResumeSecond(CmeProductGroup group) =>
        group == CmeProductGroup.Grains ? GrainsEveningStart : SundayStart;

    /// <summary>
    /// Gives the same windows as GetClosureWindows, but fixed in advance for every holiday from
    /// 2000 through DefinitionLastYear. Each window is keyed by the date it applies to.
    /// </summary>
    private static TradingHoursDefinition Build(
        CmeProductGroup group,
        string id,
        string name)
    {
        int resumeSecond = ResumeSecond(group);
        List<(DateOnly Open, int StartSecond, int EndSecond, string Note)> windows = [];

        foreach (CmeHoliday holiday in CmeHolidayCalendar.GetHolidays(
            group,
            2000,
            CmeHolidayCalendar.DefinitionLastYear))
        {
            if (holiday.Kind == CmeHolidayKind.EarlyClose)
            {
                windows.Add((
                    holiday.TradingDate,
                    Seconds(holiday.EarlyCloseLocal!.Value),
                    resumeSecond,
                    holiday.Name + EarlyCloseTag));
            }
            else
            {
                // A full holiday splits into the evening of the day before and the holiday date up
                // to the resume time. This mirrors the two checks in GetClosureWindows.
                windows.Add((
                    holiday.TradingDate.AddDays(-1),
                    resumeSecond,
                    SecondsPerDay,
                    holiday.Name));
                windows.Add((holiday.TradingDate, 0, resumeSecond, holiday.Name));
            }
        }

        return new TradingHoursDefinition
        {
            Id = id,
            Name = name,
            TimeZone = ChicagoTimeZoneId,
            Intervals = group == CmeProductGroup.Grains ? GrainIntervals : GlobexIntervals,
            Holidays = MergeHolidays(windows)
        };
    }

    private static IReadOnlyList<TradingHoursInterval> BuildGlobexIntervals()
    {
        List<TradingHoursInterval> value = [];
        // The weekday runs from Monday (1) to Friday (5). Each session opens at 17:00 the day
        // before and ends at 16:00, so Monday runs from Sunday 17:00 to Monday 16:00.
        for (int weekday = 1; weekday <= 5; weekday++)
        {
            value.Add(new TradingHoursInterval
            {
                StartSecond = (weekday - 1) * SecondsPerDay + SundayStart,
                EndSecond = weekday * SecondsPerDay + WeekdayClose
            });
        }
        return value;
    }

    private static IReadOnlyList<TradingHoursInterval> BuildGrainIntervals()
    {
        List<TradingHoursInterval> value = [];
        // Each weekday adds two intervals: an evening session from 19:00 the day before to 07:45,
        // and a day session from 08:30 to 13:20. The result is ten intervals.
        for (int weekday = 1; weekday <= 5; weekday++)
        {
            value.Add(new TradingHoursInterval
            {
                StartSecond = (weekday - 1) * SecondsPerDay + GrainsEveningStart,
                EndSecond = weekday * SecondsPerDay + GrainsMorningClose
            });
            value.Add(new TradingHoursInterval
            {
                StartSecond = weekday * SecondsPerDay + GrainsDayStart,
                EndSecond = weekday * SecondsPerDay + GrainsDayClose
            });
        }
        return value;
    }

    /// <summary>
    /// Groups windows by date, in date order. Within each date they are sorted by start, and
    /// windows that overlap or touch are merged. Distinct notes are kept in order of first
    /// appearance. Example: full Globex holidays on D and D+1 give D the windows (0, 61,200) and
    /// (61,200, 86,400). These merge to (0, 86,400) with both names.
    /// </summary>
    private static IReadOnlyList<TradingHoursHoliday> MergeHolidays(
        List<(DateOnly Open, int StartSecond, int EndSecond, string Note)> windows)
    {
        List<TradingHoursHoliday> value = [];
        foreach (IGrouping<DateOnly, (DateOnly Open, int StartSecond, int EndSecond, string Note)> group in
            windows.GroupBy(w => w.Open).OrderBy(g => g.Key))
        {
            List<(DateOnly Open, int StartSecond, int EndSecond, string Note)> ordered =
                group.OrderBy(w => w.StartSecond).ToList();
            int start = ordered[0].StartSecond;
            int end = ordered[0].EndSecond;
            List<string> notes = [ordered[0].Note];
            for (int i = 1; i < ordered.Count; i++)
            {
                // Using <= rather than < means a window that starts exactly where the last one
                // ended is merged, not emitted separately.
                if (ordered[i].StartSecond <= end)
                {
                    end = Math.Max(end, ordered[i].EndSecond);
                    if (!notes.Contains(ordered[i].Note))
                    {
                        notes.Add(ordered[i].Note);
                    }
                    continue;
                }
                // A gap was found, so the finished run is emitted and a new run starts from this
                // window.
                value.Add(CreateHoliday(group.Key, start, end, notes));
                start = ordered[i].StartSecond;
                end = ordered[i].EndSecond;
                notes = [ordered[i].Note];
            }
            value.Add(CreateHoliday(group.Key, start, end, notes));
        }
        return value;
    }

    /// <summary>
    /// A window that covers the whole day, 0 to 86,400, is stored with null start and end seconds.
    /// The date is Chicago midnight with an Unspecified kind.
    /// </summary>
    private static TradingHoursHoliday CreateHoliday(
        DateOnly open,
        int start,
        int end,
        List<string> notes) => new()
        {
            Date = open.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified),
            StartSecond = start is 0 && end is SecondsPerDay ? null : start,
            EndSecond = start is 0 && end is SecondsPerDay ? null : end,
            Note = string.Join(NoteSeparator, notes)
        };

    /// <summary>
    /// The int cast drops any fractional seconds of the early close time.
    /// </summary>
    private static int Seconds(TimeSpan value) => (int)value.TotalSeconds;
}
