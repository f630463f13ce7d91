/*
 * Supplies calendars that map UTC times to trading dates and give full-session and regular-hours
 * bounds. Utc returns a shared calendar whose sessions run midnight to midnight UTC with no
 * regular hours. CmeForSymbol chooses Chicago regular-hours open and close times by product family
 * and passes trading-date and full-session lookups to CmeGlobexSession. The VWAP helpers turn a
 * trading date into a period key and then return the session start of that key's date.
 */
using WELVORO.Core.Futures;
using System;

namespace WELVORO.Data.OrderFlow;

public static class OrderFlowSessionCalendars
{
    /// <summary>
    /// Stateless, so one instance serves every caller of Utc.
    /// </summary>
    private static readonly IOrderFlowSessionCalendar UtcDefault = new UtcCalendar();

    public static IOrderFlowSessionCalendar Utc => UtcDefault;

    /// <summary>
    /// Resolves the symbol with its dot suffix removed, against today's UTC date; an unresolved
    /// symbol is treated as equity index and gets 08:30 to 15:00. Each call builds a new calendar.
    /// </summary>
    public static IOrderFlowSessionCalendar CmeForSymbol(string symbol) =>
        (FuturesProductCatalog.TryResolveSymbol(StripSuffix(symbol), DateOnly.FromDateTime(DateTime.UtcNow), out var product, out _)
            ? product.Family
            : FuturesProductFamily.EquityIndex) switch
        {
            FuturesProductFamily.Grains => new CmeSessionCalendar(new TimeSpan(08, 00, 00), new TimeSpan(13, 30, 00)),
            FuturesProductFamily.EquityIndex or FuturesProductFamily.InterestRate => new CmeSessionCalendar(new TimeSpan(08, 30, 00), new TimeSpan(15, 00, 00)),
            FuturesProductFamily.Energy => new CmeSessionCalendar(new TimeSpan(08, 30, 00), new TimeSpan(13, 20, 00)),
            FuturesProductFamily.Metals => new CmeSessionCalendar(new TimeSpan(07, 20, 00), new TimeSpan(12, 30, 00)),
            FuturesProductFamily.Currency => new CmeSessionCalendar(new TimeSpan(07, 20, 00), new TimeSpan(14, 00, 00)),
            _ => new CmeSessionCalendar(new TimeSpan(08, 30, 00), new TimeSpan(13, 20, 00))
        };

    public static string StripSuffix(string symbol)
    {
        // Null, empty or whitespace input gives an empty string rather than throwing.
        if (string.IsNullOrWhiteSpace(symbol))
            return string.Empty;

        var trimmed = symbol.Trim();
        var dot = trimmed.IndexOf('.');
        // Cuts only at a dot past position 0: "ES.X" gives "ES", while ".ES" stays whole after
        // trimming.
        return dot > 0 ? trimmed[..dot] : trimmed;
    }

    /// <summary>
    /// Week keys to the Monday on or before the date: Sunday (0) steps back 6 days and Wednesday
    /// (3) steps back 2. Month keys to the 1st, Never to the first date, and any other value keeps the date.
    /// </summary>
    public static DateOnly VwapPeriodKey(DateOnly tradingDate, OrderFlowVwapReset reset) =>
        reset switch
        {
            OrderFlowVwapReset.Week => tradingDate.AddDays(-(((int)tradingDate.DayOfWeek + 6) % 7)),
            OrderFlowVwapReset.Month => new DateOnly(tradingDate.Year, tradingDate.Month, 1),
            OrderFlowVwapReset.Never => DateOnly.MinValue,
            _ => tradingDate
        };

    /// <summary>
    /// With Never, the key is DateOnly.MinValue, so the result is the session start of that
    /// earliest date.
    /// </summary>
    public static DateTime VwapPeriodStartUtc(
        IOrderFlowSessionCalendar calendar,
        DateOnly tradingDate,
        OrderFlowVwapReset reset) =>
        calendar.SessionStartUtc(VwapPeriodKey(tradingDate, reset));

    private sealed class UtcCalendar : IOrderFlowSessionCalendar
    {
        public DateOnly TradingDate(DateTime utc) => DateOnly.FromDateTime(utc);
        /// <summary>
        /// A session runs from this date's UTC midnight to the next day's.
        /// </summary>
        public DateTime SessionStartUtc(DateOnly tradingDate) => tradingDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        public DateTime SessionEndUtc(DateOnly tradingDate) => tradingDate.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        /// <summary>
        /// No regular-hours window exists here, so callers get null.
        /// </summary>
        public (DateTime Start, DateTime End)? RegularHoursUtc(DateOnly tradingDate) => null;
    }

    /// <summary>
    /// Open and close are wall-clock times in Chicago on the trading date itself.
    /// </summary>
    private sealed class CmeSessionCalendar(TimeSpan rthOpenLocal, TimeSpan rthCloseLocal) : IOrderFlowSessionCalendar
    {
        public DateOnly TradingDate(DateTime utc) => CmeGlobexSession.GetTradingDate(utc);
        public DateTime SessionStartUtc(DateOnly tradingDate) => CmeGlobexSession.GetSessionStartUtc(tradingDate);
        public DateTime SessionEndUtc(DateOnly tradingDate) => CmeGlobexSession.GetSessionEndUtc(tradingDate);

        public (DateTime Start, DateTime End)? RegularHoursUtc(DateOnly tradingDate)
        {
            var chicago = CmeGlobexSession.ChicagoTimeZone;
            // Unspecified kind makes ConvertTimeToUtc read the value as local to the Chicago zone;
            // a Local or Utc kind would throw on the mismatch. The offset is taken for that date,
            // so UTC bounds move when the zone's offset changes.
            var start = TimeZoneInfo.ConvertTimeToUtc(
                tradingDate.ToDateTime(TimeOnly.FromTimeSpan(rthOpenLocal), DateTimeKind.Unspecified),
                chicago);
            var end = TimeZoneInfo.ConvertTimeToUtc(
                tradingDate.ToDateTime(TimeOnly.FromTimeSpan(rthCloseLocal), DateTimeKind.Unspecified),
                chicago);
            return (start, end);
        }
    }
}
