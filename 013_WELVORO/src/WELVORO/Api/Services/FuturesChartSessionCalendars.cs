/*
 * Works out futures chart session details: the newest minute bar a weekly trading schedule says
 * should be complete at a reference time, and a HolidayInfo record built from a trading-hours
 * holiday. The two methods share only the seconds-per-day constant.
 */
using WELVORO.Api.Models;
using WELVORO.CTrader.Models;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

public static partial class FuturesChartSessionCalendars
{
    private const int SecondsPerDay = 86400;

    /// <summary>
    /// Starts from the minute before the reference, or from the minute before session close if that
    /// is earlier, and walks back one minute at a time to the first minute the calendar marks
    /// complete. For example, a reference of 14:30 with a close at 14:00 starts the walk at 13:59.
    /// </summary>
    internal static DateTime? FindLastCompletedBar(
        WeeklyTradingScheduleChartSessionCalendar calendar,
        DateTime referenceUtc)
    {
        ArgumentNullException.ThrowIfNull(calendar);

        var reference = NormalizeReferenceUtc(referenceUtc);
        var latestUtc = reference.AddMinutes(-1);
        if (!calendar.ShouldHaveCompletedMinuteBar(reference))
        {
            return null;
        }

        try
        {
            var sessionEndUtc = NormalizeReferenceUtc(calendar.GetSessionCloseUtc(reference));
            var sessionClosedMinuteUtc = sessionEndUtc.AddMinutes(-1);
            if (sessionClosedMinuteUtc < latestUtc)
            {
                latestUtc = sessionClosedMinuteUtc;
            }
        }
        catch (InvalidOperationException)
        {
            // The minute before the reference time stays the candidate.
        }

        // The walk gives up after about four days of minutes, roughly 5,760 checks, and then
        // returns null.
        var lowerBoundUtc = reference.AddDays(-4);
        for (var candidate = latestUtc; candidate > lowerBoundUtc; candidate = candidate.AddMinutes(-1))
        {
            if (calendar.ShouldHaveCompletedMinuteBar(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static HolidayInfo CreateHolidayInfo(
        TradingHoursDefinition definition,
        TradingHoursHoliday holiday,
        int index)
    {
        var date = DateOnly.FromDateTime(holiday.Date);
        int startSecond;
        int endSecond;

        // A holiday with a missing bound, or with start 0 and an end of 0 or 86400, closes the
        // whole day and is stored as 0 to 0.
        var isWholeDayClosure = holiday.StartSecond is null
            || holiday.EndSecond is null
            || (holiday.StartSecond == 0 && holiday.EndSecond is 0 or SecondsPerDay);

        if (isWholeDayClosure)
        {
            startSecond = 0;
            endSecond = 0;
        }
        else
        {
            startSecond = holiday.StartSecond!.Value;
            // A partial closure stores an inclusive end. An end of 3600 becomes 3599 but never
            // drops below the start, and an end at or past 86400 is clamped to 86400.
            endSecond = holiday.EndSecond!.Value >= SecondsPerDay
                ? SecondsPerDay
                : Math.Max(startSecond, holiday.EndSecond.Value - 1);
        }

        // HolidayId is the list index plus one. HolidayDate counts days since the Unix epoch.
        return new HolidayInfo
        {
            HolidayId = index + 1,
            Name = holiday.Note ?? string.Empty,
            Description = holiday.Note ?? string.Empty,
            ScheduleTimeZone = string.IsNullOrWhiteSpace(holiday.TimeZone)
                ? definition.TimeZone
                : holiday.TimeZone,
            HolidayDate = date.DayNumber - DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber,
            IsRecurring = false,
            StartSecond = startSecond,
            EndSecond = endSecond
        };
    }
}
