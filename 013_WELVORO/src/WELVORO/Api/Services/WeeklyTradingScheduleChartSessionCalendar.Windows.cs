/*
 * Answers schedule questions for charts and gap checks: daily bar bounds, session close, whether a
 * minute bar should exist, whether a gap is a session break, and whether a date trades. Minute
 * questions first consult provider-verified closures held under _sync, then defer to the intraday
 * schedule. Trading-day answers come from per-weekday durations in seconds and full-day holiday
 * windows, read in the schedule's time zone.
 */
namespace WELVORO.Api.Services;

public sealed partial class WeeklyTradingScheduleChartSessionCalendar
{
    public DateTime GetDailyBarOpenUtc(DateTime timestampUtc) => GetSessionKeyUtc(timestampUtc);

    public DateTime GetDailyBarCompletionUtc(DateTime timestampUtc) => GetSessionEndUtc(timestampUtc);

    /// <summary>The session's open plus the day's scheduled seconds, never past the next session's open.</summary>
    public DateTime GetSessionCloseUtc(DateTime timestampUtc)
    {
        // The close is measured from the session key (its open), using the weekday that key falls
        // on in the schedule zone.
        var key = GetSessionKeyUtc(timestampUtc);
        var end = GetSessionEndUtc(timestampUtc);
        var day = (int)TimeZoneInfo.ConvertTimeFromUtc(key, _scheduleTimeZone).DayOfWeek;
        // A weekday with no duration adds zero, so the close equals the open. With a 22:00 UTC
        // open and 82800 seconds, close is 21:00 the next day, unless the session end comes first.
        var close = key.AddSeconds(_dayDurationsSeconds.GetValueOrDefault(day));
        return close < end ? close : end;
    }

    public bool ShouldHaveCompletedMinuteBar(DateTime minuteStartUtc)
    {
        var minute = NormalizeUtc(minuteStartUtc);
        lock (_sync)
        {
            // An unexpired verified closure overrides the schedule for minutes strictly inside its
            // gap; the bounding bars themselves stay subject to the schedule. Expired entries are
            // just skipped here.
            foreach (var (closure, validUntilUtc) in _provisionalBoundaries)
            {
                if (DateTime.UtcNow < validUntilUtc && minute > closure.PreviousUtc && minute < closure.NextUtc)
                {
                    return false;
                }
            }
        }

        return _intradaySchedule.ShouldHaveCompletedMinuteBar(minute);
    }

    /// <summary>A gap the provider confirmed as closed: no minute between the two bars is expected until validUntilUtc.</summary>
    public void RegisterProviderVerifiedClosure(DateTime previousUtc, DateTime nextUtc, DateTime validUntilUtc)
    {
        lock (_sync)
        {
            // The same previous/next pair registered again replaces the earlier validity time.
            _provisionalBoundaries[new CacheKey(NormalizeUtc(previousUtc), NormalizeUtc(nextUtc))] = NormalizeUtc(validUntilUtc);
        }
    }

    /// <summary>
    /// True when no minute strictly between the gap's two bars should have had a completed bar,
    /// so the gap is the schedule's own break (a close, a weekend or a holiday).
    /// </summary>
    public bool IsSessionBreak(WELVORO.Data.Loading.BinaryBarReader.TimestampGap gap)
    {
        var previous = NormalizeUtc(gap.PreviousUtc);
        var next = NormalizeUtc(gap.NextUtc);
        // Walks every minute strictly between the bars, so the cost grows with the gap's length.
        // For bars at 10:00 and 10:03 it checks 10:01 and 10:02; a one-minute gap checks nothing
        // and counts as a break.
        for (var minute = previous.AddMinutes(1); minute < next; minute = minute.AddMinutes(1))
        {
            if (ShouldHaveCompletedMinuteBar(minute))
            {
                return false;
            }
        }

        return true;
    }

    public bool IsTradingDay(DateOnly date)
    {
        var day = (int)date.DayOfWeek;
        // A weekday with no positive duration is closed before any holiday is looked at.
        if (_dayDurationsSeconds.GetValueOrDefault(day) <= 0)
        {
            return false;
        }

        var localNoon = DateTime.SpecifyKind(date.ToDateTime(new TimeOnly(12, 0)), DateTimeKind.Unspecified);
        foreach (var window in _sessionHolidays)
        {
            // Only windows with both start and end second at zero count as whole-day holidays;
            // partial-day windows never make a date a non-trading day.
            if (window.StartSecond == 0 && window.EndSecond == 0 && AppliesTo(window, localNoon))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The date is read in the given zone: its noon there picks the schedule's date.</summary>
    public bool IsTradingDay(DateOnly date, TimeZoneInfo dateTimezone)
    {
        // Example: a date at noon in a UTC+10 zone is 02:00 UTC, which in a UTC−5 schedule zone is
        // 21:00 the day before, so the previous date is the one tested.
        var noonUtc = TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(date.ToDateTime(new TimeOnly(12, 0)), DateTimeKind.Unspecified),
            dateTimezone);
        return IsTradingDay(DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(noonUtc, _scheduleTimeZone)));
    }

    private SessionWindow Convert(WELVORO.CTrader.Models.HolidayInfo holiday) => new(
        holiday.Date,
        holiday.StartSecond,
        holiday.EndSecond,
        string.IsNullOrWhiteSpace(holiday.ScheduleTimeZone) ? _scheduleTimeZone : ResolveTimeZone(holiday.ScheduleTimeZone),
        holiday.IsRecurring);

    private static Dictionary<DateOnly, SessionWindow[]> BuildSessionHolidaysByStartDate(
        SessionWindow[] windows,
        bool fixedDateHolidaysRecur) =>
        windows
            .Where(window => !window.IsRecurring && !fixedDateHolidaysRecur)
            .GroupBy(static window => window.Date)
            .ToDictionary(static group => group.Key, static group => group.ToArray());

    /// <summary>Recurring windows (and all windows when fixed dates recur) are always checked; one-time windows by date.</summary>
    private IEnumerable<SessionWindow> HolidayWindowsFor(DateTime boundaryUtc)
    {
        foreach (var window in _sessionHolidays)
        {
            if (window.IsRecurring || _fixedDateHolidaysRecur)
            {
                yield return window;
            }
        }

        // One-time windows are looked up by the boundary's UTC date.
        foreach (var window in WindowsAround(DateOnly.FromDateTime(boundaryUtc), _sessionHolidaysByStartDate))
        {
            yield return window;
        }
    }

    private bool AppliesTo(SessionWindow window, DateTime localBoundary) =>
        WELVORO.CTrader.Services.CTraderMinuteDataSchedule.MatchesHolidayOccurrence(
            window.Date,
            window.IsRecurring,
            DateOnly.FromDateTime(localBoundary),
            _fixedDateHolidaysRecur);

    /// <summary>
    /// Uses the first offset as a number of days; an empty offset array anchors at zero.
    /// </summary>
    private static TimeSpan AnchorFor(int[] offsets) => offsets.Length == 0 ? TimeSpan.Zero : TimeSpan.FromDays(offsets[0]);

    private static TimeZoneInfo ResolveTimeZone(string timeZoneId) => TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

    /// <summary>
    /// Unspecified values are taken as already UTC, not converted; only Local values are shifted.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    private readonly record struct SessionWindow(
        DateOnly Date,
        int StartSecond,
        int EndSecond,
        TimeZoneInfo TimeZone,
        bool IsRecurring);

    private readonly record struct CacheKey(DateTime PreviousUtc, DateTime NextUtc);
}
