/*
 * Returns calendar events for the window from FromUtc to ToUtc, along with a revision number and
 * an optional last-update time; Events must be supplied.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Platform.Contracts.EconomicCalendar;

public sealed class EconomicCalendarEventsResponse
{
    public required DateTimeOffset FromUtc { get; init; }
    public required DateTimeOffset ToUtc { get; init; }
    public required long Revision { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }
    public required IReadOnlyList<EconomicCalendarEventContract> Events { get; init; }
}
