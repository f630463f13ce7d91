/*
 * Builds EquitySessionCalendar from small datasets covering three dates and checks IsOpen along
 * with the dataset checks the constructor makes. Session opens at the given UTC hour plus 30
 * minutes and closes on the hour, so (13, 20) runs from 13:30 to 20:00 UTC.
 */
using WELVORO.Engine;
using Xunit;

namespace WELVORO.Tests.Engine;

public class EquitySessionCalendarTests
{
    private static readonly DateOnly Monday = new(2024, 6, 17);

    private static EquitySessionCalendarDataset Dataset(params EquityTradingSession[] sessions) => new()
    {
        Source = "exchange",
        SourceUrl = "https://example.org/calendar",
        CoverageStart = Monday,
        CoverageEnd = Monday.AddDays(2),
        Sessions = [.. sessions]
    };

    private static EquityTradingSession Session(DateOnly date, int openHourUtc, int closeHourUtc) => new()
    {
        Date = date,
        OpenUtc = date.ToDateTime(new TimeOnly(openHourUtc, 30), DateTimeKind.Utc),
        CloseUtc = date.ToDateTime(new TimeOnly(closeHourUtc, 0), DateTimeKind.Utc)
    };

    [Fact]
    public void OpenOnlyInsideTheHalfOpenSessionOfACoveredDate()
    {
        var calendar = new EquitySessionCalendar(Dataset(Session(Monday, 13, 20)));
        var open = Monday.ToDateTime(new TimeOnly(13, 30), DateTimeKind.Utc);

        Assert.True(calendar.IsOpen(open));
        Assert.False(calendar.IsOpen(open.AddMinutes(-1)));
        // The session is half-open: the open instant counts, the close instant does not.
        Assert.False(calendar.IsOpen(Monday.ToDateTime(new TimeOnly(20, 0), DateTimeKind.Utc)));
        // Tuesday is covered but has no session, so it is closed all day.
        Assert.False(calendar.IsOpen(open.AddDays(1)));
        // Five days on lies outside the three covered dates, so IsOpen throws rather than
        // answering closed.
        Assert.Throws<ArgumentOutOfRangeException>(() => calendar.IsOpen(open.AddDays(5)));
    }

    [Fact]
    public void DatasetsWithBadSourcesOrSessionsAreRejected()
    {
        // The same source URL over http instead of https is refused.
        Assert.Throws<ArgumentException>(() => new EquitySessionCalendar(Dataset() with { SourceUrl = "http://example.org/calendar" }));
        // 02:00 UTC on Tuesday is still Monday in New York, so the session lies on another exchange date.
        Assert.Throws<ArgumentException>(() => new EquitySessionCalendar(Dataset(Session(Monday.AddDays(1), 2, 20))));
        // Two sessions on the same date, here overlapping, are refused.
        Assert.Throws<ArgumentException>(() => new EquitySessionCalendar(Dataset(Session(Monday, 13, 20), Session(Monday, 14, 19))));
    }
}
