/*
 * Turns the block index of recorded market-depth files into UTC coverage intervals and finds the
 * holes in them. Summarize opens one recording, checks its header date and passes its blocks to
 * MergeCoverage. MergeCoverage chains blocks into intervals that each begin at a snapshot block.
 * Missing walks sorted coverage to list gaps in a window that are longer than a tolerance.
 * RestrictToOpenHours and OpenDuration cut gaps or windows down to venue-open time through
 * OpenParts, which steps a caller's open-hours predicate minute by minute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Core.MarketData;

namespace WELVORO.Data.MarketDepth;

public static class MarketDepthRecordingCoverage
{
    /// <summary>Summarize a recording file, or return null when it cannot be opened.</summary>
    public static MarketDepthRecordingFileSummary? Summarize(
        string path,
        DateOnly date,
        long? lengthLimit = null)
    {
        using var reader = MarketDepthRecordingReader.Open(path, lengthLimit);
        if (reader is null) return null;
        // A header date other than the requested one is treated as corrupt data and throws rather
        // than being summarized under the wrong day.
        if (reader.Header.Date != date)
            throw new InvalidDataException($"Recording {path} date changed to {reader.Header.Date:yyyy-MM-dd}.");

        // Bytes is the size on disk and ValidBytes is what the reader accepted, so a difference
        // shows trailing bytes the reader did not accept. Coverage is passed the full long range,
        // so it is never clipped here.
        return new MarketDepthRecordingFileSummary
        {
            Date = date,
            Path = path,
            Provider = reader.Header.Provider,
            Symbol = reader.Header.Symbol,
            Levels = reader.Header.Levels,
            Bytes = new FileInfo(path).Length,
            ValidBytes = reader.ValidLength,
            Records = reader.RecordCount,
            FirstTimestampUtc = reader.FirstTimestampUtc,
            LastTimestampUtc = reader.LastTimestampUtc,
            Coverage = MergeCoverage([reader.Blocks], long.MinValue, long.MaxValue),
        };
    }

    /// <summary>
    /// Blocks from all sessions are scanned as one ordered stream, so callers must pass sessions
    /// and blocks in time order. Output intervals are clipped to [rangeStart, rangeEnd].
    /// </summary>
    internal static List<MarketDepthCoverageSegment> MergeCoverage(
        IEnumerable<IReadOnlyList<MarketDepthBlockInfo>> sessions,
        long rangeStart,
        long rangeEnd)
    {
        var merged = new List<(long First, long Last)>();
        var openSnapshot = false;
        long first = 0;
        long last = 0;

        foreach (var blocks in sessions)
            foreach (var block in blocks)
            {
                // Tolerate sub-snapshot source jitter without synthesizing continuity across longer gaps.
                if (openSnapshot && block.FirstTimestampUnixMilliseconds - last > 150_000L)
                {
                    merged.Add((first, last));
                    openSnapshot = false;
                }

                if (!openSnapshot)
                {
                    // Only a snapshot block anchors a new interval.
                    if (!block.StartsWithSnapshot) continue;
                    openSnapshot = true;
                    first = block.FirstTimestampUnixMilliseconds;
                }

                last = block.LastTimestampUnixMilliseconds;
                if (block.EndsCoverage)
                {
                    merged.Add((first, last));
                    openSnapshot = false;
                }
            }

        // An interval still open after the last block is closed at the last block's end.
        if (openSnapshot) merged.Add((first, last));

        var coverage = new List<MarketDepthCoverageSegment>(merged.Count);
        foreach (var m in merged)
        {
            var start = Math.Max(m.First, rangeStart);
            var end = Math.Min(m.Last, rangeEnd);
            // Intervals wholly outside the range give end < start and are skipped.
            if (end >= start)
                coverage.Add(new MarketDepthCoverageSegment(
                    MarketDepthRecordingFormat.FromUnixMilliseconds(start),
                    MarketDepthRecordingFormat.FromUnixMilliseconds(end)));
        }
        return coverage;
    }

    /// <summary>
    /// Return holes inside [fromUtc,toUtc] that are longer than the tolerance
    /// (150 seconds by default).
    /// </summary>
    public static IReadOnlyList<MarketDepthCoverageSegment> Missing(
        IReadOnlyList<MarketDepthCoverageSegment> coverage,
        DateTime fromUtc,
        DateTime toUtc,
        TimeSpan? tolerance = null)
    {
        var repairTolerance = tolerance ?? TimeSpan.FromMilliseconds(150_000);
        var missing = new List<MarketDepthCoverageSegment>();
        var cursor = fromUtc;
        // The cursor only moves forward, so overlapping or nested segments never produce a false
        // hole.
        foreach (var segment in coverage.OrderBy(c => c.StartUtc))
        {
            // Example: cursor 09:58 and a segment starting 10:00 leave a 120 s gap, below the
            // default 150 s, so nothing is reported.
            if (segment.StartUtc > cursor && segment.StartUtc - cursor > repairTolerance)
                missing.Add(new MarketDepthCoverageSegment(cursor, segment.StartUtc));
            if (segment.EndUtc > cursor) cursor = segment.EndUtc;
        }

        if (toUtc > cursor && toUtc - cursor > repairTolerance)
            missing.Add(new MarketDepthCoverageSegment(cursor, toUtc));
        return missing;
    }

    /// <summary>Keep the venue-open parts of each hole that are longer than the tolerance.</summary>
    public static IReadOnlyList<MarketDepthCoverageSegment> RestrictToOpenHours(
        IReadOnlyList<MarketDepthCoverageSegment> missing,
        Func<DateTime, bool> isOpen,
        TimeSpan? tolerance = null)
    {
        ArgumentNullException.ThrowIfNull(missing);
        ArgumentNullException.ThrowIfNull(isOpen);
        var requiredTolerance = tolerance ?? TimeSpan.FromMilliseconds(150_000);
        var open = new List<MarketDepthCoverageSegment>();
        foreach (var segment in missing)
            foreach (var openPart in OpenParts(segment.StartUtc, segment.EndUtc, isOpen))
                if (openPart.Duration > requiredTolerance) open.Add(openPart);
        return open;
    }

    /// <summary>Total venue-open time between fromUtc and toUtc.</summary>
    public static TimeSpan OpenDuration(DateTime fromUtc, DateTime toUtc, Func<DateTime, bool> isOpen)
    {
        ArgumentNullException.ThrowIfNull(isOpen);
        var ticks = OpenParts(fromUtc, toUtc, isOpen).Sum(c => c.Duration.Ticks);
        return TimeSpan.FromTicks(ticks);
    }

    private static IEnumerable<MarketDepthCoverageSegment> OpenParts(
        DateTime fromUtc, DateTime toUtc, Func<DateTime, bool> isOpen)
    {
        // One-minute buckets; the open policy is sampled at the start of each step.
        const long bucketTicks = TimeSpan.TicksPerMinute;
        DateTime? start = null;
        var end = fromUtc;
        // The first step runs from fromUtc to the next whole minute, later steps cover whole
        // minutes, and the last step stops at toUtc. Example: 09:30:20 to 09:32:00 samples isOpen
        // at 09:30:20 and 09:31:00.
        while (end < toUtc)
        {
            var bucketStart = new DateTime(end.Ticks - end.Ticks % bucketTicks, DateTimeKind.Utc);
            var next = bucketStart.AddMinutes(1);
            var partEnd = next < toUtc ? next : toUtc;
            if (isOpen(end))
                start ??= end;
            else if (start is { } open)
            {
                // A run of open steps ends where the first closed sample was taken.
                yield return new MarketDepthCoverageSegment(open, end);
                start = null;
            }
            end = partEnd;
        }
        // A run still open at the end is closed at toUtc.
        if (start is { } final) yield return new MarketDepthCoverageSegment(final, toUtc);
    }
}

public interface IMarketDepthReplaySource
{
    string SourceLabel { get; }
    int RecordedLevels { get; }
    IReadOnlyList<MarketDepthCoverageSegment> Coverage { get; }
    /// <summary>
    /// Return recorded books between <paramref name="fromUtc"/> and <paramref name="toUtc"/>
    /// with at most <paramref name="maxLevels"/> levels.
    /// </summary>
    IEnumerable<DepthSnapshot> ReadBooks(DateTime fromUtc, DateTime toUtc, int maxLevels);
    /// <summary>
    /// Sources with nothing to report inherit this empty default.
    /// </summary>
    IReadOnlyList<string> PlanningWarnings => Array.Empty<string>();
}
