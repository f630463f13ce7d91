namespace WELVORO.Api.Services;

/// <summary>
/// A chart session calendar whose daily bar opens every day at the same UTC time of day (the
/// offset), and completes one day later.
/// </summary>
public sealed class FixedOffsetChartSessionCalendar(TimeSpan offset) : IChartSessionCalendar
{
    public DateTime GetDailyBarOpenUtc(DateTime timestampUtc)
    {
        var open = timestampUtc.Date + offset;
        return DateTime.SpecifyKind(timestampUtc < open ? open.AddDays(-1) : open, DateTimeKind.Utc);
    }

    public DateTime GetDailyBarCompletionUtc(DateTime timestampUtc) => GetDailyBarOpenUtc(timestampUtc).AddDays(1);
}
