/*
 * Decides whether a run of missing minute bars for one symbol is explained by that symbol's
 * trading schedule. The constructor turns a ScheduleInfo into weekly open intervals, resolved time
 * zones and holiday occurrences. The ScheduleInfo is passed in directly or built by
 * FromProviderSymbol from provider details. When no holiday recurs, the constructor also builds a
 * lookup of holidays by date. IsExpectedGap walks the missing minutes of a gap and asks
 * ShouldHaveCompletedMinuteBar about each one. That method checks the weekly intervals in the
 * schedule time zone, then any matching holiday window in the holiday's own time zone.
 */
using WELVORO.CTrader.Models;
using WELVORO.Data.Loading;
using Localization;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELVORO.CTrader.Services;

public sealed class CTraderMinuteDataSchedule
{
    /// <summary>
    /// Zone in which the seconds-of-week of every interval are measured.
    /// </summary>
    private readonly TimeZoneInfo _scheduleTimeZone;
    /// <summary>
    /// Weekly open windows in seconds from Sunday 00:00 local time; a minute counts as open only if
    /// all 60 of its seconds fit inside one of them.
    /// </summary>
    private readonly ScheduleInterval[] _intervals;
    /// <summary>
    /// Holds every holiday, both recurring and one-time, and is scanned in full whenever the date
    /// lookup is null.
    /// </summary>
    private readonly HolidayOccurrence[] _recurringHolidays;
    /// <summary>
    /// Null when any holiday recurs or fixedDateHolidaysRecur is set, because such holidays cannot
    /// be found by their stored date alone.
    /// </summary>
    private readonly Dictionary<DateOnly, HolidayOccurrence[]>? _oneTimeHolidaysByDate;
    /// <summary>
    /// Passed on to MatchesHolidayOccurrence so that fixed-date holidays also match the same day in
    /// earlier years.
    /// </summary>
    private readonly bool _fixedDateHolidaysRecur;

    public CTraderMinuteDataSchedule(
        ScheduleInfo schedule,
        bool fixedDateHolidaysRecur = false)
    {
        ArgumentNullException.ThrowIfNull(schedule);

        // An empty time zone or an empty interval list fails construction with
        // InvalidDataException naming the symbol, since no minute could then be judged.
        if (string.IsNullOrWhiteSpace(schedule.ScheduleTimeZone))
            throw new InvalidDataException($"{StringTable.StringEntry100()}{schedule.SymbolName}.");

        if (schedule.Intervals.Count == 0)
            throw new InvalidDataException($"No schedule intervals were found for {schedule.SymbolName}.");

        // Throws InvalidDataException if neither the id nor its alternate resolves on this system.
        _scheduleTimeZone = ResolveTimeZone(schedule.ScheduleTimeZone);

        _intervals = schedule.Intervals
            .OrderBy(static interval => interval.StartSecond)
            .ToArray();

        // HolidayDate counts days since the Unix epoch, so 0 is the epoch day and 1 the day after;
        // a holiday with a blank time zone inherits the schedule's zone.
        _recurringHolidays = schedule.Holidays
            .Select(
                holiday => new HolidayOccurrence(
                    DateOnly.FromDateTime(
                        DateTime.UnixEpoch.AddDays(holiday.HolidayDate)),
                    holiday.StartSecond,
                    holiday.EndSecond,
                    ResolveTimeZone(
                        string.IsNullOrWhiteSpace(holiday.ScheduleTimeZone)
                            ? schedule.ScheduleTimeZone
                            : holiday.ScheduleTimeZone),
                    holiday.IsRecurring))
            .ToArray();

        _oneTimeHolidaysByDate = BuildOneTimeHolidayLookup(
            _recurringHolidays,
            fixedDateHolidaysRecur);

        _fixedDateHolidaysRecur = fixedDateHolidaysRecur;
    }

    /// <summary>
    /// The checked casts throw OverflowException if provider seconds exceed the int range. Null
    /// provider strings become empty, so a missing schedule time zone is rejected by the
    /// constructor.
    /// </summary>
    public static CTraderMinuteDataSchedule FromProviderSymbol(
        string symbolName,
        long symbolId,
        ProtoOASymbol details)
        => new(
            new ScheduleInfo
            {
                SymbolId = symbolId,
                SymbolName = symbolName,
                ScheduleTimeZone = details.ScheduleTimeZone ?? string.Empty,
                Intervals = [.. details.Schedule.Select(
                                 static interval => new ScheduleInterval
                                 {
                                     StartSecond = checked((int)interval.StartSecond),
                                     EndSecond = checked((int)interval.EndSecond)
                                 })],
                Holidays = [.. details.Holiday.Select(
                                 static holiday => new HolidayInfo
                                 {
                                     HolidayId = holiday.HolidayId,
                                     Name = holiday.Name ?? string.Empty,
                                     Description = holiday.Description ?? string.Empty,
                                     ScheduleTimeZone = holiday.ScheduleTimeZone ?? string.Empty,
                                     HolidayDate = holiday.HolidayDate,
                                     IsRecurring = holiday.IsRecurring,
                                     StartSecond = holiday.StartSecond,
                                     EndSecond = holiday.EndSecond
                                 })]
            });

    public bool IsExpectedGap(BinaryBarReader.TimestampGap gap)
    {
        // A stored bar records the start of a completed minute. After a stored
        // bar the first missing minute is therefore PreviousUtc + 1 minute, and
        // the bar observed after the gap starts at NextUtc. Where the gap starts
        // at the beginning of the range, the start is rounded up to a whole
        // minute; where it ends at the end of the range, the minute containing
        // NextUtc is missing as well.
        var startsAtRangeBoundary =
            gap.Kind is BinaryBarReader.TimestampGapKind.Leading
                or BinaryBarReader.TimestampGapKind.EmptyWindow;

        var endsAtRangeBoundary =
            gap.Kind is BinaryBarReader.TimestampGapKind.Trailing
                or BinaryBarReader.TimestampGapKind.EmptyWindow;

        // Example: an interior gap with PreviousUtc 10:00:00 and NextUtc 10:05:00 checks 10:01
        // through 10:04. A leading gap from 10:00:30 starts at 10:01. A trailing gap to 10:05:20
        // ends before 10:06, so 10:05 is checked too.
        var missingRangeStartUtc = startsAtRangeBoundary
            ? RoundUpToMinuteUtc(gap.PreviousUtc)
            : AlignToCompleteMinuteUtc(gap.PreviousUtc).AddMinutes(1);

        var missingRangeEndUtcExclusive = endsAtRangeBoundary
            ? AlignToCompleteMinuteUtc(gap.NextUtc).AddMinutes(1)
            : RoundUpToMinuteUtc(gap.NextUtc);

        var missingMinuteFound = false;

        // Stops at the first minute that should have had a bar. If the start is not before the
        // end, the loop never runs and the gap counts as expected.
        for (
            var missingMinuteUtc = missingRangeStartUtc;
            missingMinuteUtc < missingRangeEndUtcExclusive;
            missingMinuteUtc = missingMinuteUtc.AddMinutes(1d))
        {
            if (!ShouldHaveCompletedMinuteBar(missingMinuteUtc))
                continue;

            missingMinuteFound = true;
            break;
        }

        return !missingMinuteFound;
    }

    /// <summary>
    /// A DateTime of unspecified kind is treated as already being UTC. The weekly intervals are
    /// checked first, and holidays only narrow an open minute down to closed.
    /// </summary>
    public bool ShouldHaveCompletedMinuteBar(DateTime minuteStartUtc)
    {
        var minuteStartUtcNormalized = NormalizeToUtc(minuteStartUtc);
        var minuteStartInScheduleTimeZone = TimeZoneInfo.ConvertTimeFromUtc(
            minuteStartUtcNormalized,
            _scheduleTimeZone);

        if (!IsInsideOpenInterval(minuteStartInScheduleTimeZone))
            return false;

        // With the date lookup, only holidays dated on the UTC day or the day on either side are
        // tried, because a holiday's local date can differ from the UTC date by one day.
        foreach (var holiday in GetHolidayOccurrences(minuteStartUtcNormalized))
        {
            var holidayLocalTime =
                TimeZoneInfo.ConvertTimeFromUtc(
                    minuteStartUtcNormalized,
                    holiday.TimeZone);

            // The match uses the calendar day in the holiday's own zone, not the UTC day.
            var holidayDate = DateOnly.FromDateTime(holidayLocalTime);

            if (!MatchesHolidayOccurrence(
                    holiday.Date,
                    holiday.IsRecurring,
                    holidayDate,
                    _fixedDateHolidaysRecur))
            {
                continue;
            }

            // A holiday without start and end seconds closes the whole day.
            if (holiday.StartSecond == 0 && holiday.EndSecond == 0)
                return false;

            // The minute covers local seconds localSecond through localSecond + 59 and is closed
            // if any of them falls in the inclusive range StartSecond..EndSecond. Example: for a
            // holiday spanning 36000–39600, a minute at 35970 (ending 35970 + 59 = 36029) is
            // closed, and so is one starting at 39600.
            var localSecond = (int)holidayLocalTime.TimeOfDay.TotalSeconds;
            var minuteEndSecond = localSecond + 59;

            if (localSecond > holiday.EndSecond ||
                minuteEndSecond < holiday.StartSecond)
            {
                continue;
            }

            return false;
        }

        return true;
    }

    private bool IsInsideOpenInterval(DateTime localTime)
    {
        // DayOfWeek counts Sunday as 0, so Monday 09:30 gives 86400 + 34200 = 120600; the minute
        // fits only if 120659 is at or below EndSecond.
        var secondOfWeek = checked(
            (int)localTime.DayOfWeek * 86_400 +
            (int)localTime.TimeOfDay.TotalSeconds);

        return _intervals.Any(
            interval =>
                secondOfWeek >= interval.StartSecond &&
                secondOfWeek + 59 <= interval.EndSecond);
    }

    /// <summary>
    /// Recurring holidays match the same month and day in any year. One-time holidays match their
    /// exact date, and with fixedDateHolidaysRecur also the same month and day of earlier years,
    /// but only for fixed-date days. Later years are never matched.
    /// </summary>
    public static bool MatchesHolidayOccurrence(
        DateOnly holidayDate,
        bool isRecurring,
        DateOnly candidate,
        bool fixedDateHolidaysRecur = false)
    {
        if (isRecurring)
        {
            return holidayDate.Month == candidate.Month &&
                   holidayDate.Day == candidate.Day;
        }

        if (holidayDate == candidate)
            return true;

        if (!fixedDateHolidaysRecur)
            return false;

        // Fixed-date holidays also apply to the same day of earlier years.
        if (candidate >= holidayDate || !IsFixedDateHoliday(holidayDate))
            return false;

        return holidayDate.Month == candidate.Month &&
               holidayDate.Day == candidate.Day;
    }

    /// <summary>
    /// Only month 1 day 1 and month 12 days 24, 25 and 31 count as fixed-date days.
    /// </summary>
    private static bool IsFixedDateHoliday(DateOnly value)
    {
        var month = value.Month;
        var day = value.Day;

        if (month == 1)
            return day == 1;

        return month == 12 && (day == 24 || day == 25 || day == 31);
    }

    private static DateTime NormalizeToUtc(DateTime value)
    {
        // An Unspecified value is relabelled as UTC without any shift; a Local value is converted.
        var normalized = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        return normalized;
    }

    private static DateTime AlignToCompleteMinuteUtc(DateTime value)
    {
        var normalized = NormalizeToUtc(value);

        // Drops the seconds and any sub-second ticks, keeping the minute that contains the value.
        return new DateTime(
            normalized.Year,
            normalized.Month,
            normalized.Day,
            normalized.Hour,
            normalized.Minute,
            second: 0,
            DateTimeKind.Utc);
    }

    private static DateTime RoundUpToMinuteUtc(DateTime value)
    {
        var aligned = AlignToCompleteMinuteUtc(value);

        // A value already on a whole minute is returned unchanged; anything later moves up to the
        // next minute.
        if (aligned != NormalizeToUtc(value))
            return aligned.AddMinutes(1d);

        return aligned;
    }

    /// <summary>
    /// Tries the id as a system zone first, then a fixed table of alternate ids for known names;
    /// two of the names share the same alternate.
    /// </summary>
    private static TimeZoneInfo ResolveTimeZone(string timeZoneId)
    {
        if (TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out var timeZone))
            return timeZone;

        string? fallbackTimeZoneId = null;

        if (timeZoneId == StringTable.StringEntry104())
            fallbackTimeZoneId = StringTable.StringEntry119();
        else if (timeZoneId == StringTable.StringEntry109())
            fallbackTimeZoneId = StringTable.StringEntry118();
        else if (timeZoneId == StringTable.StringEntry105())
            fallbackTimeZoneId = StringTable.StringEntry121();
        else if (timeZoneId == StringTable.StringEntry110())
            fallbackTimeZoneId = StringTable.StringEntry120();
        else if (timeZoneId == StringTable.StringEntry108())
            fallbackTimeZoneId = StringTable.StringEntry117();
        else if (timeZoneId == StringTable.StringEntry103())
            fallbackTimeZoneId = StringTable.StringEntry114();
        else if (timeZoneId == StringTable.StringEntry107())
            fallbackTimeZoneId = StringTable.StringEntry116();
        else if (timeZoneId == StringTable.StringEntry111())
            fallbackTimeZoneId = StringTable.StringEntry121();
        else if (timeZoneId == StringTable.StringEntry112())
            fallbackTimeZoneId = StringTable.StringEntry122();
        else if (timeZoneId == StringTable.StringEntry113())
            fallbackTimeZoneId = StringTable.StringEntry123();
        else if (timeZoneId == StringTable.StringEntry106())
            fallbackTimeZoneId = StringTable.StringEntry115();

        if (fallbackTimeZoneId is not null &&
            TimeZoneInfo.TryFindSystemTimeZoneById(fallbackTimeZoneId, out timeZone))
        {
            return timeZone;
        }

        throw new InvalidDataException(
            $"The TimeZone identifier '{timeZoneId}' could not be resolved on this system.");
    }

    private IEnumerable<HolidayOccurrence> GetHolidayOccurrences(DateTime minuteStartUtc)
    {
        // Returns a lazy sequence over at most three date buckets instead of every holiday.
        if (_oneTimeHolidaysByDate is not null)
        {
            return GetOneTimeHolidayOccurrences(
                _oneTimeHolidaysByDate,
                DateOnly.FromDateTime(minuteStartUtc));
        }

        return _recurringHolidays;
    }

    private static Dictionary<DateOnly, HolidayOccurrence[]>? BuildOneTimeHolidayLookup(
        HolidayOccurrence[] holidays,
        bool fixedDateHolidaysRecur = false)
    {
        // Holidays can only be looked up by date when every one of them is a
        // one-time date that does not recur.
        if (fixedDateHolidaysRecur ||
            holidays.Any(static holiday => holiday.IsRecurring))
        {
            return null;
        }

        // Holidays that share a date are kept together in one array under that date.
        var holidaysByDate = new Dictionary<DateOnly, HolidayOccurrence[]>();

        foreach (var holidayGroup in holidays.GroupBy(static holiday => holiday.Date))
        {
            holidaysByDate[holidayGroup.Key] = [..holidayGroup];
        }

        return holidaysByDate;
    }

    private static IEnumerable<HolidayOccurrence> GetOneTimeHolidayOccurrences(
        Dictionary<DateOnly, HolidayOccurrence[]> holidaysByDate,
        DateOnly utcDate)
    {
        foreach (var candidateDate in GetUtcDateAndAdjacentDates(utcDate))
        {
            if (!holidaysByDate.TryGetValue(candidateDate, out var holidays))
                continue;

            foreach (var holiday in holidays)
            {
                yield return holiday;
            }
        }
    }

    private static IEnumerable<DateOnly> GetUtcDateAndAdjacentDates(DateOnly utcDate)
    {
        // The bounds checks keep AddDays from throwing at the smallest and largest DateOnly.
        if (utcDate > DateOnly.MinValue)
            yield return utcDate.AddDays(-1);

        yield return utcDate;

        if (utcDate < DateOnly.MaxValue)
            yield return utcDate.AddDays(1);
    }

    /// <summary>
    /// StartSecond and EndSecond are seconds of the local day in TimeZone; when both are 0, the
    /// whole day is closed.
    /// </summary>
    private readonly record struct HolidayOccurrence(
        DateOnly Date,
        int StartSecond,
        int EndSecond,
        TimeZoneInfo TimeZone,
        bool IsRecurring);
}
