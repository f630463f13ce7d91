using System;
using System.Collections.Concurrent;

namespace WELVORO.Engine;

/// <summary>
/// Instrument trading session in a given time zone plus an order-entry window.
/// Entry is allowed from the entry start and execution from the execution start,
/// both up to the session end. A start later than the end spans local midnight.
/// </summary>
public sealed class BacktestExecutionSession
{
    private const string DefaultTimeZoneId = "<default-time-zone-id>";
    private const string AlternativeTimeZoneAlias = "<alternative-time-zone-alias>";
    private const string AlternativeTimeZoneFallbackId = "<alternative-time-zone-fallback-id>";

    /// <summary>
    /// The cache is shared by all sessions and ignores case, so IDs differing only in case resolve
    /// to one zone; a lookup that throws caches nothing and throws again on the next call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TimeZoneInfo> Zones =
        new(StringComparer.OrdinalIgnoreCase);

    public string TimeZoneId { get; init; } = DefaultTimeZoneId;
    public TimeSpan EntrySessionStart { get; init; } = TimeSpan.Zero;
    public TimeSpan ExecutionSessionStart { get; init; } = TimeSpan.Zero;
    public TimeSpan ExecutionSessionEnd { get; init; } = TimeSpan.FromDays(1);

    public bool IsEntryTimeAllowed(DateTime utcTime) =>
        IsWithinSession(utcTime, EntrySessionStart, ExecutionSessionEnd);

    public bool IsExecutionTimeAllowed(DateTime utcTime) =>
        IsWithinSession(utcTime, ExecutionSessionStart, ExecutionSessionEnd);

    private bool IsWithinSession(DateTime utcTime, TimeSpan sessionStart, TimeSpan sessionEnd)
    {
        // The zone is resolved before the UTC check, so an unknown zone ID is reported even for a
        // non-UTC timestamp.
        var zone = Zones.GetOrAdd(TimeZoneId, id =>
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException) when (string.Equals(id, AlternativeTimeZoneAlias, StringComparison.OrdinalIgnoreCase))
            {
                // Only this one alias is resolved through its alternative identifier.
                return TimeZoneInfo.FindSystemTimeZoneById(AlternativeTimeZoneFallbackId);
            }
            catch (InvalidTimeZoneException) when (string.Equals(id, AlternativeTimeZoneAlias, StringComparison.OrdinalIgnoreCase))
            {
                return TimeZoneInfo.FindSystemTimeZoneById(AlternativeTimeZoneFallbackId);
            }
        });
        // Local and Unspecified kinds are both rejected.
        if (utcTime.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException("Session checks require a UTC timestamp.");
        }

        var localTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, zone).TimeOfDay;
        // The window is half-open. With the defaults of zero to one day every local time passes,
        // but an equal non-default start and end allow nothing.
        if (sessionStart <= sessionEnd)
        {
            return localTime >= sessionStart && localTime < sessionEnd;
        }
        // Wraps midnight: for 22:00–05:00, 23:30 and 04:59 pass, 05:00 does not.
        return localTime >= sessionStart || localTime < sessionEnd;
    }
}
