/*
 * Requests a calendar refresh; ProviderIds is optional and may be left null.
 */
using System.Collections.Generic;

namespace WELVORO.Platform.Contracts.EconomicCalendar;

public sealed class EconomicCalendarRefreshRequest
{
    public IReadOnlyList<string>? ProviderIds { get; init; }
}
