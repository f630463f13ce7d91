/*
 * Computes upcoming bar close times, either by walking timeframe periods from an alignment or by
 * stepping through a session calendar's daily completions. Both builders keep only times after the
 * observed moment, in strictly increasing order, and stop at the requested count. GetCachedDates
 * is a process-wide memo keyed by string. It reuses a loaded list until that list's first boundary
 * passes.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Services;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;

namespace Validation;

internal static partial class BarSchedule
{
    internal const int DefaultBarCount = 3;

    private static readonly TimeSpan ScheduleHorizon;
    private static readonly TimeZoneInfo ScheduleTimeZone;
    private static readonly ConcurrentDictionary<int, IReadOnlyDictionary<DateOnly, (TimeSpan Open, TimeSpan Close)>> SessionHoursCache;
    private static readonly ConcurrentDictionary<string, (DateTime LoadedUtc, IReadOnlyList<DateTime> Boundaries)> BoundaryCache;

    internal static IReadOnlyList<DateTime> GetCachedDates(string key, DateTime observed, Func<IReadOnlyList<DateTime>> load)
    {
        DateTime now = AsUtc(observed);

        if (BoundaryCache.TryGetValue(key, out var cached))
        {
            // A non-empty list stays valid until now reaches its first entry. For example, a list
            // loaded at 10:00 with first boundary 10:05 is reused at 10:03 and reloaded at 10:05.
            // An empty list is reused for under a minute. A clock earlier than LoadedUtc forces a
            // reload.
            bool fresh = cached.Boundaries.Count > 0
                ? now < cached.Boundaries[0] && now >= cached.LoadedUtc
                : now >= cached.LoadedUtc && now - cached.LoadedUtc < TimeSpan.FromMinutes(1);

            if (fresh)
                return cached.Boundaries;
        }

        var boundaries = load();

        // Past 20000 keys the whole cache is dropped rather than trimmed, so the next lookups all
        // reload.
        if (BoundaryCache.Count > 20000)
            BoundaryCache.Clear();

        BoundaryCache[key] = (now, boundaries);
        return boundaries;
    }

    internal static IReadOnlyList<DateTime> GenerateBarTimes(
        Timeframe timeframe,
        DateTime observed,
        BarPeriodAlignment alignment,
        Func<DateTime, bool> isTradable,
        Func<DateTime, DateTime> closeResolver = null,
        int count = DefaultBarCount,
        DateTime? anchor = null)
    {
        if (timeframe.IsTick)
            return Array.Empty<DateTime>();

        DateTime now = AsUtc(observed);
        var times = new List<DateTime>(count);
        // Periods begin where the alignment places the anchor, or now when no anchor is given.
        // Closes from an earlier anchor that are already past are skipped below.
        var periodStart = alignment.GetPeriodStart(timeframe, AsUtc(anchor ?? now));

        if (count <= 0)
            return times;

        var horizon = now + ScheduleHorizon;

        while (periodStart < horizon)
        {
            var periodEnd = alignment.GetPeriodEnd(timeframe, periodStart);
            // A period end that does not move forward would repeat the same period endlessly, so
            // it ends the walk.
            if (periodEnd <= periodStart)
                break;

            if (AnyMinuteTradable(periodStart, periodEnd, isTradable))
            {
                DateTime? closeTime = periodEnd;
                if (closeResolver != null)
                {
                    try
                    {
                        closeTime = closeResolver(periodStart);
                    }
                    catch (InvalidDataException)
                    {
                        // A resolver that throws InvalidDataException drops only this period, and
                        // the walk continues with the next one.
                        closeTime = null;
                    }
                }

                if (closeTime != null)
                {
                    var value = closeTime.Value;
                    // A resolver that repeats or goes back to an earlier close adds nothing,
                    // because each kept time must beat the last one.
                    if (value > now &&
                        (times.Count == 0 || value > times[times.Count - 1]))
                    {
                        times.Add(value);
                    }
                    if (times.Count >= count)
                        break;
                }
            }

            periodStart = periodEnd;
        }

        return times;
    }

    internal static IReadOnlyList<DateTime> BuildSessionDates(IChartSessionCalendar calendar, DateTime observed, int count = DefaultBarCount)
    {
        var dates = new List<DateTime>(count);
        DateTime cursor = AsUtc(observed);
        // The loop stops on InvalidOperationException, on a completion not after the cursor, or
        // when count dates are found. Each completion becomes the next cursor.
        for (int attempt = 0; attempt < count * 4; attempt++)
        {
            DateTime completion;
            try
            {
                completion = AsUtc(calendar.GetDailyBarCompletionUtc(cursor));
            }
            catch (InvalidOperationException)
            {
                break;
            }
            if (completion <= cursor)
                break;

            if (completion > AsUtc(observed) &&
                (dates.Count == 0 || completion > dates[dates.Count - 1]))
            {
                dates.Add(completion);
            }
            if (dates.Count >= count)
                break;
            cursor = completion;
        }
        return dates;
    }
}
