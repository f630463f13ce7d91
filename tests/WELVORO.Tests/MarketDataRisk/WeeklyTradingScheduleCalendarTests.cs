/*
 * Tests a weekly chart session calendar whose week is counted in seconds from Sunday midnight. The
 * first test checks daily bar open, completion and session close; the second checks which minutes
 * should hold a completed bar, which dates trade, and how a provider-verified closure withholds
 * minute bars inside its window. Each test builds its own calendar through Calendar(), so the
 * closure registered in the second test cannot reach the first.
 */
using WELVORO.Api.Services;
using WELVORO.CTrader.Models;
using Xunit;

namespace WELVORO.Tests.MarketDataRisk;

/// <summary>
/// A cTrader-style schedule (seconds of the week, Monday to Friday 00:00-22:00 UTC) with one
/// whole-day holiday: daily bars open at each trading day's midnight and skip weekend and holiday.
/// </summary>
public sealed class WeeklyTradingScheduleCalendarTests
{
    /// <summary>
    /// Day d spans d * 86,400 to d * 86,400 + 79,200 seconds; for d = 2 that is 172,800 to 252,000,
    /// Tuesday 00:00 to 22:00.
    /// </summary>
    private static WeeklyTradingScheduleChartSessionCalendar Calendar() => new(
        "UTC",
        [.. Enumerable.Range(1, 5).Select(day => new ScheduleInterval { StartSecond = day * 86_400, EndSecond = day * 86_400 + 22 * 3_600 })],
        [new HolidayInfo { Date = new DateOnly(2025, 1, 8) }]);

    [Fact]
    public void DailyBarsOpenAtTradingMidnightsAndSkipWeekendAndHoliday()
    {
        var calendar = Calendar();
        var tuesday = new DateTime(2025, 1, 7, 10, 0, 0, DateTimeKind.Utc);
        Assert.Equal(new DateTime(2025, 1, 7, 0, 0, 0, DateTimeKind.Utc), calendar.GetDailyBarOpenUtc(tuesday));
        // Wednesday the 8th is the holiday, so Tuesday's bar completes at Thursday's open.
        Assert.Equal(new DateTime(2025, 1, 9, 0, 0, 0, DateTimeKind.Utc), calendar.GetDailyBarCompletionUtc(tuesday));
        // The close is the end of Tuesday's interval at 22:00, not the bar's completion.
        Assert.Equal(new DateTime(2025, 1, 7, 22, 0, 0, DateTimeKind.Utc), calendar.GetSessionCloseUtc(tuesday));
        // Saturday belongs to Friday's bar.
        Assert.Equal(new DateTime(2025, 1, 10, 0, 0, 0, DateTimeKind.Utc), calendar.GetDailyBarOpenUtc(new DateTime(2025, 1, 11, 9, 0, 0, DateTimeKind.Utc)));
    }

    [Fact]
    public void MinuteBarsAndTradingDaysFollowIntervalsHolidaysAndVerifiedClosures()
    {
        var calendar = Calendar();
        Assert.True(calendar.ShouldHaveCompletedMinuteBar(new DateTime(2025, 1, 7, 10, 0, 0, DateTimeKind.Utc)));
        // 23:00 lies past the 22:00 interval end, and 10:00 on the 8th falls on the holiday, so
        // neither expects a bar.
        Assert.False(calendar.ShouldHaveCompletedMinuteBar(new DateTime(2025, 1, 7, 23, 0, 0, DateTimeKind.Utc)));
        Assert.False(calendar.ShouldHaveCompletedMinuteBar(new DateTime(2025, 1, 8, 10, 0, 0, DateTimeKind.Utc)));
        Assert.True(calendar.IsTradingDay(new DateOnly(2025, 1, 9)));
        Assert.False(calendar.IsTradingDay(new DateOnly(2025, 1, 8)));
        Assert.False(calendar.IsTradingDay(new DateOnly(2025, 1, 11)));

        calendar.RegisterProviderVerifiedClosure(
            new DateTime(2025, 1, 9, 9, 0, 0, DateTimeKind.Utc),
            new DateTime(2025, 1, 9, 11, 0, 0, DateTimeKind.Utc),
            DateTime.UtcNow.AddMinutes(5));
        // 10:00 on Thursday lies inside the 09:00 to 11:00 closure, while 12:00 is after it and
        // back in the regular interval.
        Assert.False(calendar.ShouldHaveCompletedMinuteBar(new DateTime(2025, 1, 9, 10, 0, 0, DateTimeKind.Utc)));
        Assert.True(calendar.ShouldHaveCompletedMinuteBar(new DateTime(2025, 1, 9, 12, 0, 0, DateTimeKind.Utc)));
    }
}
