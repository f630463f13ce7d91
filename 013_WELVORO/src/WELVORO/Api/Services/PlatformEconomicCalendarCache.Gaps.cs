using WELVORO.Platform.Contracts.EconomicCalendar;

namespace WELVORO.Api.Services;

public sealed partial class PlatformEconomicCalendarCache
{
    /// <summary>Guards the snapshot, so a query sees its events, revision and time together.</summary>
    private readonly object _sync = new();

    private CalendarSnapshot _snapshot = new([], 0, null);

    /// <summary>The events as last relayed, with the relay's revision and update time.</summary>
    private sealed record CalendarSnapshot(IReadOnlyList<EconomicCalendarEventContract> Events, long Revision, DateTimeOffset? UpdatedAtUtc);
}

public sealed partial class PlatformEconomicCalendarCache
{
    /// <summary>Where the relay connection stands.</summary>
    public PlatformEconomicCalendarRelayStatus RelayStatus
    {
        get { lock (_sync) return _relayStatus; }
    }

    internal void SetRelayStatus(PlatformEconomicCalendarRelayStatus status)
    {
        lock (_sync)
            _relayStatus = status;
    }

    /// <summary>
    /// Replaces the events with a newer revision and returns the ids of the events that were added,
    /// changed or dropped; an older or equal revision is ignored and gives null.
    /// </summary>
    internal IReadOnlyList<string>? Replace(IReadOnlyList<EconomicCalendarEventContract> events, long revision, DateTimeOffset? updatedAtUtc)
    {
        lock (_sync)
        {
            if (revision <= _snapshot.Revision && _snapshot.Events.Count > 0)
                return null;

            Dictionary<string, EconomicCalendarEventContract> before = _snapshot.Events
                .GroupBy(static item => item.Id, StringComparer.Ordinal)
                .ToDictionary(static group => group.Key, static group => group.Last(), StringComparer.Ordinal);
            HashSet<string> changed = new(StringComparer.Ordinal);
            foreach (EconomicCalendarEventContract item in events)
            {
                if (!before.Remove(item.Id, out EconomicCalendarEventContract? previous)
                    || !System.Text.Json.JsonSerializer.Serialize(previous).Equals(System.Text.Json.JsonSerializer.Serialize(item), StringComparison.Ordinal))
                {
                    changed.Add(item.Id);
                }
            }

            changed.UnionWith(before.Keys);
            _snapshot = new CalendarSnapshot(events.OrderBy(static item => item.ScheduledAtUtc).ToArray(), revision, updatedAtUtc);
            return changed.Order(StringComparer.Ordinal).ToArray();
        }
    }
}
