using WELVORO.Platform.Contracts.EconomicCalendar;

namespace WELVORO.Api.Services;

public sealed partial class PlatformEconomicCalendarCache
{
    /// <summary>Guards the snapshot, so a query sees its events, revision and time together.</summary>
    private readonly object aqlh = new();

    private CalendarSnapshot aqlj = new([], 0, null);

    /// <summary>The events as last relayed, with the relay's revision and update time.</summary>
    private sealed record CalendarSnapshot(IReadOnlyList<EconomicCalendarEventContract> Events, long Revision, DateTimeOffset? UpdatedAtUtc);
}
