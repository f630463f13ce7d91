using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.MarketDataRisk;

/// <summary>The last completed futures minute bar follows the CME trading hours of the symbol's group.</summary>
public sealed class FuturesSessionCalendarTests
{
    [Fact]
    public void LastCompletedBarIsThePreviousMinuteInSessionAndNoneOnSaturday()
    {
        var calendar = FuturesChartSessionCalendars.ForSymbol("ES", new DateOnly(2025, 3, 4));
        var tuesday = new DateTime(2025, 3, 4, 15, 0, 0, DateTimeKind.Utc);
        Assert.Equal(tuesday.AddMinutes(-1), FuturesChartSessionCalendars.FindLastCompletedBar(calendar, tuesday));
        Assert.Null(FuturesChartSessionCalendars.FindLastCompletedBar(calendar, new DateTime(2025, 3, 8, 12, 0, 0, DateTimeKind.Utc)));
    }
}
