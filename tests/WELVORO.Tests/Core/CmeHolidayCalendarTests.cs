using WELVORO.Core.Futures;
using Xunit;

namespace WELVORO.Tests.Core;

public class CmeHolidayCalendarTests
{
    [Fact]
    public void FullClosuresEarlyClosesAndObservedDatesFollowTheRules()
    {
        // Good Friday 2024 closes Globex; Martin Luther King Day 2025 is a noon close for equities
        // and a full closure for grains; Christmas 2022 fell on Sunday and is observed on Monday.
        Assert.True(CmeHolidayCalendar.IsGlobexClosed(new DateOnly(2024, 3, 29)));
        var mlk = CmeHolidayCalendar.Find(CmeProductGroup.EquityIndex, new DateOnly(2025, 1, 20));
        Assert.Equal(CmeHolidayKind.EarlyClose, mlk!.Kind);
        Assert.Equal(TimeSpan.FromHours(12), mlk.EarlyCloseLocal);
        Assert.Equal(CmeHolidayKind.Closed, CmeHolidayCalendar.Find(CmeProductGroup.Grains, new DateOnly(2025, 1, 20))!.Kind);
        Assert.True(CmeHolidayCalendar.IsGlobexClosed(new DateOnly(2022, 12, 26)));
        Assert.Null(CmeHolidayCalendar.Find(CmeProductGroup.Globex, new DateOnly(2022, 12, 23)));
        // A dated special closure replaces the rule-based row of its group only.
        Assert.Equal(new TimeSpan(12, 15, 0), CmeHolidayCalendar.Find(CmeProductGroup.InterestRate, new DateOnly(2025, 1, 9))!.EarlyCloseLocal);
        Assert.Null(CmeHolidayCalendar.Find(CmeProductGroup.Globex, new DateOnly(2025, 1, 9)));
    }

    [Fact]
    public void BusinessDaysSkipWeekendsAndExchangeHolidays()
    {
        Assert.Equal(new DateOnly(2025, 1, 17), CmeHolidayCalendar.BusinessDaysBefore(new DateOnly(2025, 1, 21), 1));
        Assert.Equal(new DateOnly(2024, 3, 28), CmeHolidayCalendar.LastBusinessDayOfMonth(2024, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => CmeHolidayCalendar.BusinessDaysBefore(new DateOnly(2025, 1, 21), 0));
    }

    [Fact]
    public void TradingHoursCloseOnHolidaysAndTheEveningBefore()
    {
        // 2024-03-29 is Good Friday: closed at 10:00 CT, and from the 17:00 reopen the evening
        // before; a normal Thursday morning trades.
        Assert.False(CmeTradingHoursDefinitions.IsOpen(CmeProductGroup.EquityIndex, new DateTime(2024, 3, 29, 15, 0, 0, DateTimeKind.Utc)));
        Assert.False(CmeTradingHoursDefinitions.IsOpen(CmeProductGroup.EquityIndex, new DateTime(2024, 3, 28, 23, 0, 0, DateTimeKind.Utc)));
        Assert.True(CmeTradingHoursDefinitions.IsOpen(CmeProductGroup.EquityIndex, new DateTime(2024, 3, 28, 15, 0, 0, DateTimeKind.Utc)));
        Assert.Equal(new DateOnly(2024, 3, 29), CmeGlobexSession.GetTradingDate(new DateTime(2024, 3, 28, 23, 0, 0, DateTimeKind.Utc)));
    }
}
