/*
 * Summarizes calendar state as a revision, an optional update time, and a list of provider
 * statuses.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Platform.Contracts.EconomicCalendar;

public sealed class EconomicCalendarStatusContract
{
    public required long Revision { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }
    public required IReadOnlyList<EconomicCalendarProviderStatusContract> Providers { get; init; }
}
