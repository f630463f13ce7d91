/*
 * Pairs a provider descriptor with the outcome of its latest refresh: start, success and failure
 * times, the last error text, and fetched and stored event counts, which default to zero.
 */
using System;

namespace WELVORO.Platform.Contracts.EconomicCalendar;

public sealed class EconomicCalendarProviderStatusContract
{
    public required EconomicCalendarProviderDescriptorContract Provider { get; init; }
    public DateTimeOffset? LastRefreshStartedAtUtc { get; init; }
    public DateTimeOffset? LastRefreshSucceededAtUtc { get; init; }
    public DateTimeOffset? LastRefreshFailedAtUtc { get; init; }
    public string? LastRefreshError { get; init; }
    public int LastFetchedEventCount { get; init; }
    public int StoredEventCount { get; init; }
}
