/*
 * Immutable settings record whose init-only properties carry default intervals and a block size
 * limit.
 */
using System;

namespace WELVORO.Data.MarketDepth;

public sealed record MarketDepthRecordingWriterOptions
{
    /// <summary>
    /// The default 60,000 is one minute, held as a raw millisecond count rather than a TimeSpan.
    /// </summary>
    public long SnapshotIntervalMilliseconds { get; init; } = 60_000;
    public TimeSpan FlushInterval { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan DurableFlushInterval { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The default is 64 × 1024 = 65,536 bytes.
    /// </summary>
    public int MaxBlockBytes { get; init; } = 64 * 1024;
}
