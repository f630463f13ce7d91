using System.Collections.Concurrent;

namespace Validation;

/// <summary>The schedule settings, caches and time helpers that the bar-schedule walks read.</summary>
internal static partial class BarSchedule
{
    static BarSchedule()
    {
        // The walk looks this far past now for the next closes; a week covers a weekend and holidays.
        ScheduleHorizon = TimeSpan.FromDays(7);
        ScheduleTimeZone = TimeZoneInfo.Utc;
        SessionHoursCache = new ConcurrentDictionary<int, IReadOnlyDictionary<DateOnly, (TimeSpan Open, TimeSpan Close)>>();
        BoundaryCache = new ConcurrentDictionary<string, (DateTime LoadedUtc, IReadOnlyList<DateTime> Boundaries)>(StringComparer.Ordinal);
    }

    /// <summary>The instant as UTC: an unspecified kind is taken as UTC, a local one converted.</summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    /// <summary>A period is tradable when any of its minutes is, checked from its start.</summary>
    private static bool AnyMinuteTradable(DateTime periodStart, DateTime periodEnd, Func<DateTime, bool> isTradable)
    {
        for (DateTime minute = periodStart; minute < periodEnd; minute = minute.AddMinutes(1))
        {
            if (isTradable(minute))
                return true;
        }

        return false;
    }
}
