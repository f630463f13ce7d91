using WELVORO.Api.Services;
using WELVORO.CTrader.Models;
using Xunit;

namespace WELVORO.Tests.LiveJoin;

/// <summary>
/// The history window of a live session start (piece .9), over a schedule of Monday to Friday
/// 00:00-22:00 UTC.
/// </summary>
public sealed class LiveSessionWindowTests
{
    private static WeeklyTradingScheduleChartSessionCalendar Calendar() => new(
        "UTC",
        [.. Enumerable.Range(1, 5).Select(day => new ScheduleInterval { StartSecond = day * 86_400, EndSecond = day * 86_400 + 22 * 3_600 })]);

    [Fact]
    public void OpenEndedWindow_ReachesBackToTheAnchorAndMarksTheGapFromItToTheSessionClose()
    {
        var anchor = new DateTime(2025, 1, 7, 10, 0, 0, DateTimeKind.Utc);
        var now = new DateTime(2025, 1, 7, 12, 0, 0, DateTimeKind.Utc);

        var window = LiveTradingService.ComputeSessionWindow(
            anchor.AddHours(1), null, null, null, anchor, Calendar(), TimeSpan.FromMinutes(30), now);

        Assert.Equal(anchor.AddMinutes(-30), window.Start);
        Assert.Equal(now.AddDays(1), window.End);
        Assert.Equal(anchor.AddMinutes(1), window.GapStart);
        Assert.Equal(new DateTime(2025, 1, 7, 22, 0, 0, DateTimeKind.Utc), window.GapEnd);

        // A window with an end tracks no gap, and one without an anchor keeps its own start.
        var closed = LiveTradingService.ComputeSessionWindow(anchor.AddHours(1), now, null, null, anchor, Calendar(), TimeSpan.Zero, now);
        Assert.Null(closed.GapStart);
        Assert.Equal(anchor.AddHours(1), LiveTradingService.ComputeSessionWindow(anchor.AddHours(1), null, null, null, null, Calendar(), TimeSpan.Zero, now).Start);
    }
}
