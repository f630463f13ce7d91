using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The client's Eastern session-day helpers that the daily trade-bar builder (App/Datafeeds/S.cs) and
/// piece .70 of LiveTradingService call and that no file declares.
/// </summary>
public sealed partial class MassiveLiveBrokerClient
{
    private static readonly TimeZoneInfo SessionDayTimeZone = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

    /// <summary>The Eastern session date of a UTC instant: the day a trade print counts toward.</summary>
    internal static DateTime c(DateTime utc)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), SessionDayTimeZone).Date;

    /// <summary>The UTC time of the 16:00 Eastern close of a daily bar's session; none for other timeframes.</summary>
    internal static DateTime? GetSessionCloseUtc(Timeframe timeframe, DateTime timestampUtc)
        => timeframe == Timeframe.Daily
            ? TimeZoneInfo.ConvertTimeToUtc(c(timestampUtc).AddHours(16), SessionDayTimeZone)
            : null;
}
