/*
 * Reports a finished calendar refresh: whether anything changed, the resulting revision, the
 * number of changed events, the ids of providers that failed, and the completion time.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Platform.Contracts.EconomicCalendar;

public sealed class EconomicCalendarRefreshResponse
{
    public required bool Changed { get; init; }
    public required long Revision { get; init; }
    public required int ChangedEventCount { get; init; }
    public required IReadOnlyList<string> FailedProviderIds { get; init; }
    public required DateTimeOffset CompletedAtUtc { get; init; }
}
