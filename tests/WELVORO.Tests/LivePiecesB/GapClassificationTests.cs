using WELVORO.Api.Services;
using WELVORO.Data.Loading;
using Xunit;

namespace WELVORO.Tests.LivePiecesB;

/// <summary>
/// The futures rule of the live gap classifier: a gap between two
/// bars is explained when the exchange calendar expected no bar inside it.
/// </summary>
public sealed class GapClassificationTests
{
    [Fact]
    public void FuturesGap_IsASessionBreakOnlyWhenTheCalendarExpectsNoBarInside()
    {
        Assert.True(FuturesChartSessionCalendars.UsesFuturesSessionCalendar("cqg"));
        Assert.False(FuturesChartSessionCalendars.UsesFuturesSessionCalendar("ctrader"));

        var calendar = FuturesChartSessionCalendars.ForSymbol("ES", new DateOnly(2025, 3, 4));
        // Friday's last bar (16:00 CT) to Sunday's open (17:00 CDT): the weekend holds no expected minute.
        var weekend = new BinaryBarReader.TimestampGap(
            new DateTime(2025, 3, 7, 21, 59, 0, DateTimeKind.Utc),
            new DateTime(2025, 3, 9, 22, 0, 0, DateTimeKind.Utc),
            BinaryBarReader.TimestampGapKind.Internal);
        // Tuesday midday: ten minutes missing inside the session.
        var intraday = new BinaryBarReader.TimestampGap(
            new DateTime(2025, 3, 4, 15, 0, 0, DateTimeKind.Utc),
            new DateTime(2025, 3, 4, 15, 10, 0, DateTimeKind.Utc),
            BinaryBarReader.TimestampGapKind.Internal);

        Assert.True(calendar.IsSessionBreak(weekend));
        Assert.False(calendar.IsSessionBreak(intraday));
    }
}
