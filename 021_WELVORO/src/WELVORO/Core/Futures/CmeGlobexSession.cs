namespace WELVORO.Core.Futures;

/// <summary>
/// The CME Globex trading day in Chicago time: a session opens at 17:00 on the evening before its
/// trading date and closes at 16:00 on the trading date.
/// </summary>
public static class CmeGlobexSession
{
    public static TimeZoneInfo ChicagoTimeZone { get; } = TimeZoneInfo.FindSystemTimeZoneById("America/Chicago");

    /// <summary>Chicago time of the evening open.</summary>
    public static TimeSpan SessionOpenLocal { get; } = TimeSpan.FromHours(17);

    /// <summary>Chicago time of the close on the trading date.</summary>
    public static TimeSpan SessionCloseLocal { get; } = TimeSpan.FromHours(16);

    /// <summary>A UTC time (an unspecified kind is read as UTC) in Chicago wall-clock time.</summary>
    public static DateTime ToChicago(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), ChicagoTimeZone);

    /// <summary>The trading date a UTC time belongs to: from the evening open on, the next day's.</summary>
    public static DateOnly GetTradingDate(DateTime utc)
    {
        DateTime chicago = ToChicago(utc);
        DateOnly date = DateOnly.FromDateTime(chicago);
        return chicago.TimeOfDay >= SessionOpenLocal ? date.AddDays(1) : date;
    }

    /// <summary>UTC open of a trading date's session, on the evening before it.</summary>
    public static DateTime GetSessionStartUtc(DateOnly tradingDate) =>
        ChicagoToUtc(tradingDate.AddDays(-1), SessionOpenLocal);

    /// <summary>UTC close of a trading date's session.</summary>
    public static DateTime GetSessionEndUtc(DateOnly tradingDate) =>
        ChicagoToUtc(tradingDate, SessionCloseLocal);

    /// <summary>
    /// Why the product of a futures contract symbol is closed at a UTC time, or null when it
    /// trades; a symbol that names no known product follows the Globex hours.
    /// </summary>
    public static string? GetClosureReason(string symbol, DateTime utc)
    {
        CmeProductGroup group = FuturesProductCatalog.ResolveProductGroup(symbol, GetTradingDate(utc));
        return CmeTradingHoursDefinitions.GetClosureReason(group, utc);
    }

    private static DateTime ChicagoToUtc(DateOnly date, TimeSpan time) =>
        TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(TimeOnly.FromTimeSpan(time), DateTimeKind.Unspecified), ChicagoTimeZone);
}
