using System.Collections.Concurrent;
using WELVORO.Core.Configuration;

namespace WELVORO.Massive;

/// <summary>
/// Read-only counters for REST calls.
/// Counts are tracked per resolved API key so each configured account can see its own quota usage.
/// </summary>
public static class MassiveRestUsage
{
    /// <summary>
    /// Trackers are keyed by key fingerprint with ordinal comparison and are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, UsageTracker> s_trackers = new(StringComparer.Ordinal);

    public readonly record struct Snapshot(
        int RequestsLastMinute,
        int ThrottledLastMinute,
        int RateLimitedLastMinute,
        DateTime? LastRequestUtc,
        long TotalRequests);

    public static Snapshot Read(MassiveApiConfiguration configuration, DateTime utcNow)
    {
        var apiKey = MassiveApiKeyResolver.ResolveKeyFingerprint(configuration);
        if (apiKey is not null && s_trackers.TryGetValue(apiKey, out var tracker))
            return tracker.GetSnapshot(utcNow);
        // With no resolvable key or no calls yet, all counts are zero and LastRequestUtc is null.
        return default;
    }

    internal static UsageTracker GetTracker(string apiKey)
    {
        return s_trackers.GetOrAdd(apiKey, _ => new UsageTracker());
    }

    /// <summary>
    /// Tracks one Massive API key. Rate-limit responses are kept in their own queue so they
    /// do not count as requests.
    /// </summary>
    internal sealed class UsageTracker
    {
        private readonly object _gate = new();
        private readonly Queue<DateTime> _requests = new();
        private readonly Queue<DateTime> _throttled = new();
        private readonly Queue<DateTime> _rateLimited = new();
        private DateTime? _lastRequestUtc;
        /// <summary>
        /// This is a running total. Unlike the queues, it is never pruned.
        /// </summary>
        private long _totalRequests;

        /// <summary>
        /// Counts a request that is sent. A request that had to wait for pacing is also shown
        /// in <see cref="Snapshot.ThrottledLastMinute"/>.
        /// </summary>
        internal void RecordRequest(bool throttled)
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                _requests.Enqueue(now);
                _lastRequestUtc = now;
                _totalRequests++;
                if (throttled)
                {
                    // This shares the request's timestamp and cutoff, so ThrottledLastMinute never
                    // exceeds RequestsLastMinute.
                    _throttled.Enqueue(now);
                }

                PruneOldEntries(now);
            }
        }

        /// <summary>
        /// Records a rate-limit response. It is not a request, so it does not affect
        /// <see cref="Snapshot.RequestsLastMinute"/>.
        /// </summary>
        internal void RecordRateLimit()
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                _rateLimited.Enqueue(now);
                PruneOldEntries(now);
            }
        }

        internal Snapshot GetSnapshot(DateTime utcNow)
        {
            lock (_gate)
            {
                // Pruning here uses the caller's time, while recording uses the clock. A utcNow
                // earlier than the recorded entries drops none of them.
                PruneOldEntries(utcNow);
                return new Snapshot(_requests.Count, _throttled.Count, _rateLimited.Count, _lastRequestUtc, _totalRequests);
            }
        }

        private void PruneOldEntries(DateTime now)
        {
            var cutoff = now - TimeSpan.FromMinutes(1);
            PruneOne(_requests, cutoff);
            PruneOne(_throttled, cutoff);
            PruneOne(_rateLimited, cutoff);
        }

        private static void PruneOne(Queue<DateTime> source, DateTime cutoff)
        {
            while (source.TryPeek(out var oldest))
            {
                // Only the head is checked, so pruning relies on entries being added in time
                // order. An entry exactly one minute old is dropped.
                if (oldest > cutoff)
                {
                    break;
                }

                source.Dequeue();
            }
        }
    }
}
