using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using Xunit;

namespace WELVORO.Tests.MarketDataRisk;

/// <summary>
/// The rule sets of a trading-hours definition saved in the data folder, read through the
/// calendar service's range: holidays close or shorten a day, and a day with a gap between two
/// intervals gets a break. (The US equity rules stop at the library's hidden table WELVORO.Core.Resources.StringTable, and
/// cTrader session templates at ProviderCatalog.ScheduleFolderName().)
/// </summary>
public sealed class TradingCalendarRuleTests : IDisposable
{
    private const int Hour = 3600;
    private readonly string _folder = Directory.CreateTempSubdirectory("calendar-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private TradingCalendarService Service(params TradingHoursHoliday[] holidays)
    {
        // Monday to Friday 08:00-12:00 and 13:00-17:00 UTC; day d starts at second d * 86400 of the week.
        var intervals = Enumerable.Range(1, 5).SelectMany(day => new[]
        {
            new TradingHoursInterval { StartSecond = day * 86400 + 8 * Hour, EndSecond = day * 86400 + 12 * Hour },
            new TradingHoursInterval { StartSecond = day * 86400 + 13 * Hour, EndSecond = day * 86400 + 17 * Hour },
        }).ToList();
        new TradingHoursDefinitionStore(_folder).Save(new TradingHoursDefinition
        {
            Id = "TEST_EXCHANGE", Name = "Test exchange", TimeZone = "UTC", Intervals = intervals, Holidays = holidays,
        });
        return new TradingCalendarService(new WelvoroConfiguration { DataFolder = _folder }, NullLogger<TradingCalendarService>.Instance);
    }

    [Fact]
    public void Holidays_close_or_shorten_days_and_a_gap_is_a_break()
    {
        var service = Service(
            new TradingHoursHoliday { Date = new DateTime(2025, 3, 4), Note = "Closed" },
            new TradingHoursHoliday { Date = new DateTime(2025, 3, 5), StartSecond = 15 * Hour, EndSecond = 24 * Hour, Note = "Early close" });

        var range = service.GetRange(new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 9), "test_exchange", includeWeekends: false);

        Assert.Equal(5, range.Days.Count);
        var monday = range.Days[0];
        Assert.True(monday.IsBusinessDay);
        Assert.False(monday.IsEarlyClose);
        Assert.Equal(
            [("regular", "08:00", "12:00"), ("break", "12:00", "13:00"), ("regular", "13:00", "17:00")],
            monday.Sessions.Select(s => (s.Kind, s.Start, s.End)));

        var tuesday = range.Days[1];
        Assert.False(tuesday.IsBusinessDay);
        Assert.Equal(TradingCalendarAcceptabilityStatuses.Closed, tuesday.AcceptabilityStatus);

        var wednesday = range.Days[2];
        Assert.True(wednesday.IsEarlyClose);
        Assert.Equal("15:00", wednesday.Sessions[^1].End);
    }

    [Fact]
    public void Weekends_appear_only_when_asked_and_unknown_markets_are_refused()
    {
        var service = Service();
        var week = service.GetRange(new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 9), "TEST_EXCHANGE", includeWeekends: true);
        Assert.Equal(7, week.Days.Count);
        Assert.All(week.Days.TakeLast(2), day => Assert.False(day.IsBusinessDay));

        Assert.Throws<ArgumentException>(() => service.GetRange(new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 9), "NOWHERE", false));
        Assert.Throws<ArgumentException>(() => service.GetRange(new DateOnly(2025, 3, 9), new DateOnly(2025, 3, 3), "TEST_EXCHANGE", false));
    }
}
