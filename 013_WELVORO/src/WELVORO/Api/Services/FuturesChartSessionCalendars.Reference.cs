namespace WELVORO.Api.Services;

public static partial class FuturesChartSessionCalendars
{
    /// <summary>The reference time in UTC (an unspecified kind is read as UTC), floored to its minute.</summary>
    private static DateTime NormalizeReferenceUtc(DateTime value)
    {
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
        return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
    }
}
