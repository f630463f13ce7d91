using System.Collections.Concurrent;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.CTrader.Models;

namespace WELVORO.Api.Services;

public static partial class FuturesChartSessionCalendars
{
    private static readonly ConcurrentDictionary<CmeProductGroup, WeeklyTradingScheduleChartSessionCalendar> Calendars = new();

    /// <summary>The session calendar of the CME trading hours of the symbol's product group on the given date (Globex when unknown).</summary>
    internal static WeeklyTradingScheduleChartSessionCalendar ForSymbol(string symbol, DateOnly referenceDate) =>
        Calendars.GetOrAdd(
            FuturesProductCatalog.ResolveProductGroup(symbol, referenceDate),
            static group => Create(CmeTradingHoursDefinitions.ForGroup(group)));

    /// <summary>Whether the provider's bars follow a futures exchange's session calendar (the futures venues).</summary>
    internal static bool UsesFuturesSessionCalendar(string? providerId) =>
        WELVORO.Core.LiveBroker.TradingVenueIds.IsFuturesVenue(providerId);

    private static WeeklyTradingScheduleChartSessionCalendar Create(TradingHoursDefinition definition) => new(
        definition.TimeZone,
        [.. definition.Intervals.Select(static interval => new ScheduleInterval { StartSecond = interval.StartSecond, EndSecond = interval.EndSecond })],
        [.. definition.Holidays.Select((holiday, index) => CreateHolidayInfo(definition, holiday, index))]);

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
