using System.Collections.Concurrent;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The schedule store's folder, its per-market calendar cache, the calendars resolved for a
/// symbol and the provider-verified closures still valid for one.
/// </summary>
public sealed partial class CTraderScheduleStore
{
    private readonly ConcurrentDictionary<string, CalendarCacheEntry> _cache = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<(string MarketId, string SymbolName), IChartSessionCalendar> _resolvedCalendars = new();
    private readonly ConcurrentDictionary<RecentClosure, DateTime> _recentlyClosedSessions = new();

    public CTraderScheduleStore(WelvoroConfiguration configuration, ILogger<CTraderScheduleStore>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _folder = Path.GetFullPath(configuration.DataFolder ?? AppContext.BaseDirectory);
        _logger = logger;
    }

    /// <summary>A market's calendars by symbol and the schedule file's write time they were read at.</summary>
    private sealed record CalendarCacheEntry(IReadOnlyDictionary<string, IChartSessionCalendar> Calendars, DateTime FileLastWriteTimeUtc);

    /// <summary>A closed session the provider verified, between two session times, for an upper-cased market and symbol.</summary>
    private sealed record RecentClosure(string MarketId, string SymbolName, DateTime PreviousUtc, DateTime NextUtc);

    /// <summary>Keeps the calendar last resolved for the symbol, keyed as the closures are (upper-cased).</summary>
    private void TrackResolvedCalendar(string marketId, string symbolName, IChartSessionCalendar calendar) =>
        _resolvedCalendars[(marketId.ToUpperInvariant(), symbolName.ToUpperInvariant())] = calendar;
}
