using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Massive;

/// <summary>
/// A bounded, history-only re-read over an exact asset family and channel set.
/// </summary>
public sealed record MassiveStreamBackfillRequest(
    string               AssetFamily,
    IReadOnlyList<string> Channels,
    DateTime             FromUtc,
    DateTime             ToUtc)
{
    /// <summary>
    /// Optional inclusive start per channel. Null means no per-channel starts are
    /// known and <see cref="FromUtc"/> governs every channel.
    /// </summary>
    public IReadOnlyDictionary<string, DateTime>? ChannelStartsUtc { get; init; }

    // Recovered-row lineage and the sweep watermark are mutable execution state guarded
    // by syncRoot; `with` copies share the lock and the lineage map.
    private readonly object syncRoot = new();
    private readonly Dictionary<(string Ticker, DateTime TimestampUtc), long> lineageOriginsUtcTicks = [];
    private long restSweepWatermarkUtcTicks;

    /// <summary>
    /// Stamps each recovered bar with the time its recovery started and advances the
    /// sweep watermark to that time.
    /// </summary>
    public void RecordRecoveredMinutes(IReadOnlyList<Models.MassiveAggregateBar> bars, long restStartedAt)
    {
        // An empty batch leaves the watermark where it was.
        if (bars.Count == 0) return;
        lock (syncRoot)
        {
            // A minute recovered again takes this call's start, even if that start is earlier than
            // the one stored.
            foreach (var bar in bars)
                lineageOriginsUtcTicks[(bar.Ticker, bar.TimestampUtc)] = restStartedAt;
            // Max keeps the watermark from moving back when an older recovery is recorded after a
            // newer one.
            restSweepWatermarkUtcTicks = Math.Max(restSweepWatermarkUtcTicks, restStartedAt);
        }
    }

    internal bool WasRecoveredAfter(string ticker, DateTime minuteUtc, long sourceObservedUtcTicks)
    {
        lock (syncRoot)
        {
            // The comparison is strict, so an observation at exactly the recovery start does not
            // count as older.
            return lineageOriginsUtcTicks.TryGetValue((ticker, minuteUtc), out long originTicks)
                && sourceObservedUtcTicks < originTicks;
        }
    }

    internal bool IsBeforeRecoveredThrough(long sourceObservedUtcTicks)
    {
        lock (syncRoot) return sourceObservedUtcTicks < restSweepWatermarkUtcTicks;
    }

    /// <summary>The channel's inclusive start, or the global start for ad-hoc requests.</summary>
    public DateTime GetChannelStartUtc(string channel)
        => ChannelStartsUtc != null && ChannelStartsUtc.TryGetValue(channel, out var start) ? start : FromUtc;
    public DateTime TickThroughUtc
    {
        get
        {
            // An inclusive end covers the whole millisecond that ToUtc falls in,
            // not merely its first tick.
            var toUtc = ToUtc;
            // Ticks run 10,000 per millisecond, so a remainder of 3,000 adds 6,999 and lands on
            // the millisecond's last tick, 9,999.
            return toUtc.AddTicks(9999L - (toUtc.Ticks % 10000L));
        }
    }
}
