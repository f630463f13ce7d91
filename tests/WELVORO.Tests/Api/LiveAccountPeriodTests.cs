using WELVORO.Api.Services.AccountFigures;
using Xunit;

namespace WELVORO.Tests.Api;

/// <summary>The day, next-day, week and month starts that the live account figures are measured from.</summary>
public sealed class LiveAccountPeriodTests
{
    private static readonly DateTime WednesdayNoonUtc = new(2026, 12, 16, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Server_day_rolls_at_midnight_and_the_week_at_Monday()
    {
        var starts = AccountPeriodCalendar.For(WednesdayNoonUtc, AccountDayConvention.Server);

        Assert.Equal(new DateTime(2026, 12, 16, 0, 0, 0, DateTimeKind.Utc), starts.DayStartUtc);
        Assert.Equal(new DateTime(2026, 12, 17, 0, 0, 0, DateTimeKind.Utc), starts.NextDayStartUtc);
        Assert.Equal(new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc), starts.WeekStartUtc);
        Assert.Equal(new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc), starts.MonthStartUtc);
    }

    [Fact]
    public void Trading_day_rolls_at_17_00_five_hours_behind_UTC_on_weekdays()
    {
        // 07:00 at UTC-5 is before the roll, so the day began on Tuesday at 17:00 (22:00 UTC);
        // the week began at Sunday's roll, and the month at the roll before Tuesday the 1st.
        var starts = AccountPeriodCalendar.For(WednesdayNoonUtc, AccountDayConvention.UtcTradingDay);

        Assert.Equal(new DateTime(2026, 12, 15, 22, 0, 0, DateTimeKind.Utc), starts.DayStartUtc);
        Assert.Equal(new DateTime(2026, 12, 16, 22, 0, 0, DateTimeKind.Utc), starts.NextDayStartUtc);
        Assert.Equal(new DateTime(2026, 12, 13, 22, 0, 0, DateTimeKind.Utc), starts.WeekStartUtc);
        Assert.Equal(new DateTime(2026, 11, 30, 22, 0, 0, DateTimeKind.Utc), starts.MonthStartUtc);
    }
}
