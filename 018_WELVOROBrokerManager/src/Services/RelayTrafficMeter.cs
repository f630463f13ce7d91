/*
 * Counts relay events in a ring of ten per-second buckets keyed by Unix second, and keeps a
 * running total. Record adds to the bucket for the current second and resets that bucket when it
 * still holds an older second. PerSecond averages the buckets of recent whole seconds. Both
 * methods share the bucket arrays under one lock.
 */
namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Bounded one-second buckets for live manager traffic. The rate covers the last complete
/// seconds without retaining an unbounded event history.
/// </summary>
public sealed class RelayTrafficMeter
{
    public const int WindowSeconds = 10;

    private readonly Func<DateTime> clock;
    private readonly long[] buckets = new long[WindowSeconds];
    private readonly long[] bucketSecond = new long[WindowSeconds];
    private long total;

    public RelayTrafficMeter(Func<DateTime>? clock = null)
    {
        this.clock = clock ?? (() => DateTime.UtcNow);
    }

    public long Total => Interlocked.Read(ref total);

    public void Record(int count = 1)
    {
        if (count <= 0)
        {
            return;
        }

        Interlocked.Add(ref total, count);

        var now = Second(clock());
        // Slots are reused, so second 1005 maps to index 5, the same slot that second 995 used.
        var index = (int)(now % WindowSeconds);
        lock (buckets)
        {
            if (bucketSecond[index] != now)
            {
                bucketSecond[index] = now;
                buckets[index] = 0;
            }

            buckets[index] += count;
        }
    }

    public double PerSecond()
    {
        var now = Second(clock());
        long sum = 0;
        lock (buckets)
        {
            for (var i = 0; i < WindowSeconds; i++)
            {
                // Skips the current, still-filling second and any second older than the window.
                if (bucketSecond[i] < now && now - bucketSecond[i] <= WindowSeconds)
                {
                    sum += buckets[i];
                }
            }
        }

        // Always divides by the full window, even when fewer seconds held traffic.
        return Math.Round(sum / (double)WindowSeconds, 2);
    }

    /// <summary>
    /// SpecifyKind relabels the value as UTC without converting it, and the cast truncates to whole
    /// seconds since the Unix epoch.
    /// </summary>
    private static long Second(DateTime value) =>
        (long)(DateTime.SpecifyKind(value, DateTimeKind.Utc) - DateTime.UnixEpoch).TotalSeconds;
}
