/*
 * Filters the cached snapshot of calendar events and returns the matches with the snapshot's
 * revision and update time. Events, revision and timestamp are all read inside the _sync lock, so
 * the response describes a single snapshot. An empty filter set places no restriction on its
 * field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Api.Services;

public sealed partial class PlatformEconomicCalendarCache
{
    private readonly string[] _providerIds;
    private PlatformEconomicCalendarRelayStatus _relayStatus;

    public WELVORO.Platform.Contracts.EconomicCalendar.EconomicCalendarEventsResponse Query(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        IReadOnlySet<string> countries,
        IReadOnlySet<string> currencies,
        IReadOnlySet<string> importance,
        IReadOnlySet<string> categories,
        IReadOnlySet<string> providers,
        bool includeWithdrawn,
        int limit,
        string? seriesId = null)
    {
        // A blank seriesId disables series filtering. Otherwise it is trimmed and matched without
        // regard to case.
        var normalizedSeriesId = string.IsNullOrWhiteSpace(seriesId) ? null : seriesId.Trim();

        lock (_sync)
        {
            // Both time bounds are inclusive. Unless includeWithdrawn is set, only events whose
            // Status equals EIq() pass. Once currencies is non-empty, events with no currency code
            // are dropped. Set lookups use whatever comparer each set was built with. Snapshot
            // order is kept, and Take trims the result: with limit 50 and 120 matches, the first
            // 50 are returned, and a limit of zero or below returns none.
            var events = _snapshot.Events
                .Where(item => item.ScheduledAtUtc >= fromUtc
                    && item.ScheduledAtUtc <= toUtc
                    && (categories.Count == 0 || categories.Contains(item.Category))
                    && (includeWithdrawn || string.Equals(item.Status, Resources.ProviderCatalog.EIq(), StringComparison.Ordinal))
                    && (countries.Count == 0 || countries.Contains(item.CountryCode))
                    && (currencies.Count == 0 || item.CurrencyCode is not null && currencies.Contains(item.CurrencyCode))
                    && (importance.Count == 0 || importance.Contains(item.Importance))
                    && (providers.Count == 0 || providers.Contains(item.ProviderId))
                    && (normalizedSeriesId is null || string.Equals(item.CanonicalSeriesId, normalizedSeriesId, StringComparison.OrdinalIgnoreCase)))
                .ToArray()
                .Take(limit)
                .ToArray();

            return new WELVORO.Platform.Contracts.EconomicCalendar.EconomicCalendarEventsResponse
            {
                FromUtc = fromUtc,
                ToUtc = toUtc,
                Revision = _snapshot.Revision,
                UpdatedAtUtc = _snapshot.UpdatedAtUtc,
                Events = events,
            };
        }
    }
}
