/*
 * Maps UTC timestamps onto trading sessions defined by a weekly schedule in a named time zone.
 * Each weekday that has at least one interval contributes a boundary at its local midnight.
 * GetSessionKeyUtc picks the latest boundary at or before the timestamp, and GetSessionEndUtc
 * picks the earliest one after that key; both skip boundaries that a holiday window closes.
 * Holiday windows come from an index built once in the constructor.
 */
using WELVORO.CTrader.Models;
using WELVORO.CTrader.Services;
using WELVORO.Data.Consolidation;

namespace WELVORO.Api.Services;

public sealed partial class WeeklyTradingScheduleChartSessionCalendar : IChartSessionCalendar
{
    /// <summary>
    /// Used only to clamp interval seconds into a single week, 0 to 7 × 86,400 inclusive.
    /// </summary>
    private const int SecondsPerDay = 86_400;

    private readonly TimeZoneInfo _scheduleTimeZone;
    private readonly TimeSpan _weeklyAnchor;
    /// <summary>
    /// Sorted distinct DayOfWeek values from the intervals, added as days to the local Sunday to
    /// form boundaries; with intervals only on Monday and Friday this is [1, 5].
    /// </summary>
    private readonly int[] _offsets;
    /// <summary>
    /// Total open seconds per DayOfWeek, where an interval whose end is before its start adds 0;
    /// intervals of 0–3600 and 7200–10800 on one day give 7200.
    /// </summary>
    private readonly Dictionary<int, int> _dayDurationsSeconds;
    private readonly SessionWindow[] _sessionHolidays;
    private readonly Dictionary<DateOnly, SessionWindow[]> _sessionHolidaysByStartDate;
    private readonly CTraderMinuteDataSchedule _intradaySchedule;
    private readonly BarPeriodAlignment? _barPeriodAlignment;
    private readonly bool _fixedDateHolidaysRecur;
    private readonly object _sync = new();
    private readonly Dictionary<CacheKey, DateTime> _provisionalBoundaries = [];

    public WeeklyTradingScheduleChartSessionCalendar(
        string scheduleTimeZone,
        IReadOnlyList<ScheduleInterval> intervals,
        IReadOnlyList<HolidayInfo>? holidays = null,
        BarPeriodAlignment? barPeriodAlignment = null,
        bool fixedDateHolidaysRecur = false)
    {
        // An empty interval list would leave no boundaries at all, so every lookup would end in
        // the InvalidOperationException below.
        if (string.IsNullOrWhiteSpace(scheduleTimeZone))
        {
            throw new ArgumentException("Schedule timezone is required.", nameof(scheduleTimeZone));
        }

        if (intervals == null || intervals.Count == 0)
        {
            throw new ArgumentException("At least one schedule interval is required.", nameof(intervals));
        }

        _scheduleTimeZone = ResolveTimeZone(scheduleTimeZone);
        _dayDurationsSeconds = intervals
            .GroupBy(static interval => interval.DayOfWeek)
            .ToDictionary(
                static group => group.Key,
                static group => group.Sum(static interval => Math.Max(0, interval.EndSecond - interval.StartSecond)));
        _offsets = _dayDurationsSeconds.Keys.OrderBy(static day => day).ToArray();
        _weeklyAnchor = AnchorFor(_offsets);
        _sessionHolidays = holidays?.Select(Convert).ToArray() ?? [];
        _sessionHolidaysByStartDate = BuildSessionHolidaysByStartDate(_sessionHolidays, fixedDateHolidaysRecur);
        _barPeriodAlignment = barPeriodAlignment;
        _fixedDateHolidaysRecur = fixedDateHolidaysRecur;
        // Intervals (seconds of the week) are clamped to one week, and each holiday gets its own InstrumentIds list, so
        // later changes to the caller's lists do not reach this schedule.
        _intradaySchedule = new CTraderMinuteDataSchedule(
            new ScheduleInfo
            {
                SymbolName = "Weekly trading session",
                ScheduleTimeZone = scheduleTimeZone,
                Intervals = intervals.Select(static interval => new ScheduleInterval
                {
                    DayOfWeek = interval.DayOfWeek,
                    StartSecond = Math.Clamp(interval.StartSecond, 0, 7 * SecondsPerDay),
                    EndSecond = Math.Clamp(interval.EndSecond, 0, 7 * SecondsPerDay)
                }).ToList(),
                Holidays = holidays?.Select(static holiday => new HolidayInfo
                {
                    Name = holiday.Name,
                    HolidayTypeId = holiday.HolidayTypeId,
                    Date = holiday.Date,
                    IsRecurring = holiday.IsRecurring,
                    InstrumentIds = [.. holiday.InstrumentIds]
                }).ToList() ?? []
            },
            fixedDateHolidaysRecur);
    }

    /// <summary>
    /// With boundaries on Monday and Friday, a Wednesday timestamp keys to Monday's midnight; if a
    /// holiday closes Monday, it falls back to the previous Friday.
    /// </summary>
    public DateTime GetSessionKeyUtc(DateTime timestampUtc)
    {
        var timestamp = NormalizeUtc(timestampUtc);
        DateTime? key = null;

        // Three weeks of boundaries are produced, so a timestamp that falls before its own week's
        // first boundary still finds one from the previous week. Boundaries after the timestamp
        // are ignored.
        foreach (var boundaryUtc in BoundariesFor(timestamp))
        {
            if (boundaryUtc > timestamp)
            {
                continue;
            }

            if (IsClosedByHoliday(boundaryUtc))
            {
                continue;
            }

            if (!key.HasValue || boundaryUtc > key.Value)
            {
                key = boundaryUtc;
            }
        }

        return key ?? throw new InvalidOperationException($"The schedule does not support UTC timestamp {timestamp:yyyy-MM-ddTHH:mm:ssZ}.");
    }

    public DateTime GetSessionEndUtc(DateTime timestampUtc)
    {
        var key = GetSessionKeyUtc(timestampUtc);
        DateTime? end = null;
        // Generating around a point one week past the key covers the key's week and the two weeks
        // after it. A following boundary is therefore still found when several in a row are closed
        // by holidays.
        foreach (var boundaryUtc in BoundariesFor(key.AddDays(7)))
        {
            if (boundaryUtc <= key)
            {
                continue;
            }

            if (IsClosedByHoliday(boundaryUtc))
            {
                continue;
            }

            if (!end.HasValue || boundaryUtc < end.Value)
            {
                end = boundaryUtc;
            }
        }

        return end ?? throw new InvalidOperationException($"The schedule does not support UTC timestamp {key:yyyy-MM-ddTHH:mm:ssZ}.");
    }

    /// <summary>
    /// A boundary is closed if any applicable window covers it. A window with start and end both 0
    /// closes the whole day; otherwise the boundary's local second of the day must fall inside the
    /// inclusive range, so second 0 falls inside a window that starts at 0.
    /// </summary>
    private bool IsClosedByHoliday(DateTime boundaryUtc)
    {
        foreach (var window in HolidayWindowsFor(boundaryUtc))
        {
            // Each window carries its own time zone, so the same UTC boundary can land on a
            // different local time than it has in the schedule zone.
            var localBoundary = TimeZoneInfo.ConvertTimeFromUtc(boundaryUtc, window.TimeZone);
            if (!AppliesTo(window, localBoundary))
            {
                continue;
            }

            if (window.StartSecond == 0 && window.EndSecond == 0)
            {
                return true;
            }

            var second = (int)localBoundary.TimeOfDay.TotalSeconds;
            if (second >= window.StartSecond && second <= window.EndSecond)
            {
                return true;
            }
        }

        return false;
    }

    private IEnumerable<DateTime> BoundariesFor(DateTime timestampUtc)
    {
        var localTimestamp = TimeZoneInfo.ConvertTimeFromUtc(NormalizeUtc(timestampUtc), _scheduleTimeZone);
        // Subtracting DayOfWeek, where Sunday is 0, rewinds to the local Sunday; a Wednesday goes
        // back 3 days. The Unspecified kind lets ConvertTimeToUtc read each value as local to the
        // schedule zone.
        var localWeekStart = DateTime.SpecifyKind(
            localTimestamp.Date.AddDays(-(int)localTimestamp.DayOfWeek),
            DateTimeKind.Unspecified);

        foreach (var weekOffset in new[] { -7, 0, 7 })
        {
            var weekStart = localWeekStart.AddDays(weekOffset);
            foreach (var offset in _offsets)
            {
                yield return TimeZoneInfo.ConvertTimeToUtc(
                    weekStart.AddDays(offset),
                    _scheduleTimeZone);
            }
        }
    }

    private static IEnumerable<SessionWindow> WindowsAround(
        DateOnly requestedDate,
        Dictionary<DateOnly, SessionWindow[]> sourceWindows)
    {
        // Windows starting the day before or the day after the requested date are returned as
        // well. The range check keeps FromDayNumber from throwing at the limits of DateOnly.
        for (var dayOffset = -1; dayOffset <= 1; dayOffset++)
        {
            var dayNumber = requestedDate.DayNumber + dayOffset;
            if (dayNumber < DateOnly.MinValue.DayNumber || dayNumber > DateOnly.MaxValue.DayNumber)
            {
                continue;
            }

            if (!sourceWindows.TryGetValue(DateOnly.FromDayNumber(dayNumber), out var windows))
            {
                continue;
            }

            foreach (var window in windows)
            {
                yield return window;
            }
        }
    }
}
