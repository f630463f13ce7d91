/*
 * Resolves a trading session calendar for a market and symbol from that market's schedule JSON
 * file, and reparses the file only when its last write time differs from the cached one. Loading
 * turns the file's schedule list into weekly calendars keyed by symbol name, ignoring case, and
 * skips incomplete entries. On each fresh load, recent provider-verified closures that match the
 * market and symbol are registered on the new weekly calendars. When the symbol has no entry, the
 * lookup falls back to a default schedule key.
 */
using System.Collections.Frozen;
using WELVORO.Api.Serialization;
using WELVORO.CTrader.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class CTraderScheduleStore
{
    private readonly string _folder;
    private readonly ILogger<CTraderScheduleStore>? _logger;
    private static readonly string[] SymbolFields;
    private static readonly TimeSpan RecentClosureGracePeriod;

    /// <summary>
    /// Returns null for a blank market id, a missing file or a failed load. A file with an empty
    /// list is cached with no calendars, so later lookups return null until the file changes.
    /// </summary>
    public IChartSessionCalendar? TryGetSessionCalendar(string marketId, string symbolName)
    {
        if (string.IsNullOrWhiteSpace(marketId))
            return null;

        var path = Path.Combine(_folder, Resources.ProviderCatalog.ScheduleFolderName(), marketId + Resources.ProviderCatalog.ScheduleFileExtension());
        _logger?.LogDebug(Resources.ProviderCatalog.ScheduleLookupMessage(), marketId, path);
        if (!File.Exists(path))
            return null;

        var lastWriteUtc = File.GetLastWriteTimeUtc(path);
        // Because the check compares write times, an edited file is picked up on the next call and
        // an unchanged file is never reparsed. A failed load returns early and leaves any older
        // cache entry in place.
        if (!_cache.TryGetValue(marketId, out var cached) || cached.FileLastWriteTimeUtc != lastWriteUtc)
        {
            var calendars = LoadSessionCalendars(marketId, path);
            if (calendars is null)
                return null;

            // Closures are registered again on each reload because every load builds new calendar
            // objects that lack earlier registrations.
            foreach (var (loadedSymbolName, loadedCalendar) in calendars)
                RegisterRecentClosureExceptions(marketId, loadedSymbolName, loadedCalendar);

            cached = new CalendarCacheEntry(calendars, lastWriteUtc);
            _cache[marketId] = cached;
        }

        if (!string.IsNullOrWhiteSpace(symbolName) && cached.Calendars.TryGetValue(symbolName, out var calendar))
        {
            TrackResolvedCalendar(marketId, symbolName, calendar);
            return calendar;
        }

        // Reached when the symbol name is blank or has no calendar of its own; this path does not
        // call TrackResolvedCalendar.
        return cached.Calendars.TryGetValue(Resources.ProviderCatalog.DefaultScheduleKey(), out var defaultCalendar) ? defaultCalendar : null;
    }

    private void RegisterRecentClosureExceptions(string marketId, string symbolName, IChartSessionCalendar calendar)
    {
        // Closure keys are compared ordinally against these upper-cased values, so for example
        // "eurusd" matches a closure stored as "EURUSD".
        var normalizedMarketId = marketId.ToUpperInvariant();
        var normalizedSymbolName = symbolName.ToUpperInvariant();

        if (calendar is not WeeklyTradingScheduleChartSessionCalendar weekly)
            return;

        foreach (var (closure, validUntilUtc) in _recentlyClosedSessions)
        {
            if (!string.Equals(closure.MarketId, normalizedMarketId, StringComparison.Ordinal))
                continue;

            if (!string.Equals(closure.SymbolName, normalizedSymbolName, StringComparison.Ordinal))
                continue;

            // Expired closures are only skipped here, not removed.
            if (DateTime.UtcNow >= validUntilUtc)
                continue;

            weekly.RegisterProviderVerifiedClosure(closure.PreviousUtc, closure.NextUtc, validUntilUtc);
        }
    }

    private IReadOnlyDictionary<string, IChartSessionCalendar>? LoadSessionCalendars(string marketId, string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            var schedules = WelvoroJsonSerializer.Deserialize<List<ScheduleInfo>>(json) ?? [];
            // Ignoring case lets "eurusd" and "EURUSD" resolve to the same calendar. A later
            // duplicate symbol in the file replaces the earlier one.
            var calendars = new Dictionary<string, IChartSessionCalendar>(StringComparer.OrdinalIgnoreCase);

            if (schedules.Count == 0)
                return calendars;

            foreach (var schedule in schedules)
            {
                // Entries without a symbol name, a time zone or at least one interval are dropped
                // without logging; holidays are passed on as they are and may be null.
                if (string.IsNullOrWhiteSpace(schedule.SymbolName))
                    continue;

                if (string.IsNullOrWhiteSpace(schedule.ScheduleTimeZone))
                    continue;

                if (schedule.Intervals is null || schedule.Intervals.Count == 0)
                    continue;

                calendars[schedule.SymbolName] = new WeeklyTradingScheduleChartSessionCalendar(
                    schedule.ScheduleTimeZone,
                    schedule.Intervals,
                    schedule.Holidays);
            }

            return calendars;
        }
        catch (Exception ex)
        {
            // Any read, deserialisation or calendar-construction error is logged and becomes null,
            // which makes TryGetSessionCalendar return null.
            _logger?.LogWarning(ex, Resources.ProviderCatalog.ScheduleLoadFailedMessage(), marketId, path);
            return null;
        }
    }
}
