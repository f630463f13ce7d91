/*
 * Registers the trading-calendar contracts, covering per-market status, date ranges, refresh and
 * per-date overrides, along with the event reminder endpoints under /api/notifications/reminders.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.RestApiCatalogue;

public static partial class PlatformRestApiContracts
{
    private static IEnumerable<RestApiContractDefinition> MarketReferenceContracts()
    {
        yield return Contract<TradingCalendarStatusResponse>("/api/trading-calendar/markets/{market}/status", new[] { Query("at", typeof(string), false, null, null) }, null, null);
        // from and to are the only required queries here, both typed as DateOnly. includeWeekends
        // defaults to false for range queries.
        yield return Contract<TradingCalendarRangeResponse>("/api/trading-calendar/markets/{market}/range", new[] { Query("from", typeof(DateOnly), true, null, null), Query("to", typeof(DateOnly), true, null, null), Query("at", typeof(string), false, null, null), Query("includeWeekends", typeof(bool?), false, false, null) }, new[] { 400 }, null);
        // The refresh endpoint defaults includeWeekends to true, the opposite of the range query
        // above, and leaves market optional.
        yield return Contract<TradingCalendarRefreshResponse>("POST", "/api/trading-calendar/refresh", null, new[] { Query("market", typeof(string), false, null, null), Query("includeWeekends", typeof(bool?), false, true, null) }, null, null);
        yield return Contract<TradingCalendarOverrideRecord>("POST", "/api/trading-calendar/markets/{market}/overrides", typeof(UpsertTradingCalendarOverrideRequest), null, new[] { 400 }, null);
        // The override to delete is chosen by the {date} path segment. The optional at query is
        // also accepted.
        yield return Contract<DeletedResponse>("DELETE", "/api/trading-calendar/markets/{market}/overrides/{date}", null, new[] { Query("at", typeof(string), false, null, null) }, new[] { 404 }, null);
        yield return Contract<TradingCalendarMarketsResponse>("/api/trading-calendar/markets", new[] { Query("query", typeof(string), false, null, "Optional market search text.") }, null, null);
        yield return Contract<EventRemindersResponse>("/api/notifications/reminders", new[] { Query("includePast", typeof(bool?), false, false, null) }, null, null);
        // The final argument adds a 201 response carrying EventReminderDto, on top of the 400 and
        // 409 codes.
        yield return Contract<EventReminderDto>("POST", "/api/notifications/reminders", typeof(EventReminderRequest), null, new[] { 400, 409 }, new[] { Response(201, new[] { typeof(EventReminderDto) }) });
        yield return Contract<EventReminderDto>("DELETE", "/api/notifications/reminders/{reminderId}", null, null, new[] { 404 }, null);
    }
}
