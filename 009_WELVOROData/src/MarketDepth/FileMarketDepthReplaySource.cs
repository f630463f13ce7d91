/*
 * Plans a point-in-time replay window over the daily depth recordings in one symbol directory,
 * then streams book snapshots from them and fingerprints their contents. Plan opens each in-range
 * file once to check its header and read its block bounds and valid length. It keeps readable
 * files and records unreadable ones with a reason, and merges block coverage clipped to the
 * window. ReadBooks reopens the kept files and holds each to its planned length. ComputeSha256
 * hashes the same planned lengths, together with markers for unreadable files, and caches the
 * result.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using App.Collections;
using WELVORO.Core.MarketData;

namespace WELVORO.Data.MarketDepth;

/// <summary>
/// Planned point-in-time replay over one symbol's immutable local files.
/// Planning validates headers and file identities but does not decompress records; replay
/// decompresses records strictly in timestamp order and stops at the requested upper bound.
/// </summary>
public sealed class FileMarketDepthReplaySource : IPlannedMarketDepthReplaySource
{
    /// <summary>
    /// Kept files in the order returned by MarketDepthRecordingPaths.ListFiles; Read and
    /// ComputeSha256 both walk them in this order.
    /// </summary>
    private readonly IReadOnlyList<ReplayFile> _files;
    private readonly IReadOnlyList<UnreadableFile> _unreadable;
    private readonly long _fromUnixMilliseconds;
    private readonly long _toUnixMilliseconds;
    /// <summary>
    /// Cached result of ComputeSha256; null until the first call.
    /// </summary>
    private string? _hash;

    private FileMarketDepthReplaySource(
        string sourceLabel,
        IReadOnlyList<ReplayFile> files,
        IReadOnlyList<UnreadableFile> unreadable,
        long from,
        long to,
        IReadOnlyList<MarketDepthCoverageSegment> coverage)
    {
        SourceLabel = sourceLabel;
        _files = files;
        _unreadable = unreadable;
        _fromUnixMilliseconds = from;
        _toUnixMilliseconds = to;
        Coverage = coverage;
        // One warning per unreadable file, using the short parent/file name and the path-stripped
        // error text.
        PlanningWarnings = unreadable.Select(x => $"{sourceLabel} skipped unreadable depth file: {x.Name}: {x.Reason}").ToList();
        // Zero when no file was kept; otherwise the widest level count among kept files.
        RecordedLevels = files.Count == 0 ? 0 : files.Max(static x => x.Levels);
        // Clamped into the planned window: a file whose first block starts at 09:00, planned from
        // 10:00, reports 10:00.
        FirstTimestampUtc = files.FirstOrDefault(static x => x.FirstTimestamp.HasValue)?.FirstTimestamp is { } start ? MarketDepthRecordingFormat.FromUnixMilliseconds(Math.Max(start, from)) : null;
        LastTimestampUtc = files.LastOrDefault(static x => x.LastTimestamp.HasValue)?.LastTimestamp is { } end ? MarketDepthRecordingFormat.FromUnixMilliseconds(Math.Min(end, to)) : null;
    }
    public string SourceLabel { get; }
    public int RecordedLevels { get; }
    public IReadOnlyList<MarketDepthCoverageSegment> Coverage { get; }
    public IReadOnlyList<string> PlanningWarnings { get; }
    public int UnreadableFileCount => _unreadable.Count;
    public int FileCount => _files.Count;
    public long ByteCount => _files.Sum(static x => x.Length);
    public DateTime? FirstTimestampUtc { get; }
    public DateTime? LastTimestampUtc { get; }

    public static FileMarketDepthReplaySource Plan(string symbolDirectory, string sourceLabel,
        DateTime fromUtc, DateTime toUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symbolDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLabel);
        if (toUtc < fromUtc)
            throw new ArgumentException("Replay end must not precede its start.", nameof(toUtc));
        var fromUnixMilliseconds = MarketDepthRecordingFormat.ToUnixMilliseconds(fromUtc);
        var toUnixMilliseconds = MarketDepthRecordingFormat.ToUnixMilliseconds(toUtc);
        // Day bounds come from the millisecond values, so files are picked with the same precision
        // that replay filtering uses.
        var fromDay = DateOnly.FromDateTime(MarketDepthRecordingFormat.FromUnixMilliseconds(fromUnixMilliseconds));
        var toDay = DateOnly.FromDateTime(MarketDepthRecordingFormat.FromUnixMilliseconds(toUnixMilliseconds));
        var files = new List<ReplayFile>();
        var unreadable = new List<UnreadableFile>();
        var allBlocks = new List<IReadOnlyList<MarketDepthBlockInfo>>();
        foreach (var (day, path) in MarketDepthRecordingPaths.ListFiles(symbolDirectory))
        {
            // Files dated outside the window's days are never opened.
            if (day < fromDay || day > toDay) continue;
            try
            {
                // A null reader skips the file entirely, so it appears neither among kept nor
                // unreadable files.
                using var reader = MarketDepthRecordingReader.Open(path, null);
                if (reader is null)
                    continue;
                // The throw is caught below, so a date mismatch marks the file unreadable instead
                // of failing the plan.
                if (reader.Header.Date != day)
                    throw new InvalidDataException($"\"{path}\": depth recording date {reader.Header.Date:yyyy-MM-dd} conflicts with its path.");
                // Files without blocks are left out of replay and coverage, so they add nothing to
                // the hash either.
                if (reader.Blocks.Count > 0) files.Add(new ReplayFile(path, day, reader.ValidLength,
                    reader.Header.Levels, reader.Blocks[0].FirstTimestampUnixMilliseconds,
                    reader.Blocks[^1].LastTimestampUnixMilliseconds));
                if (reader.Blocks.Count > 0) allBlocks.Add(reader.Blocks.ToArray());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // ReadLength yields -1 when even the size cannot be read, and that value is what
                // gets hashed.
                unreadable.Add(new UnreadableFile(day, ReadLength(path), FormatFileName(path), DescribeError(ex, path)));
            }
        }
        var coverage = MarketDepthRecordingCoverage.MergeCoverage(allBlocks, fromUnixMilliseconds, toUnixMilliseconds);
        return new FileMarketDepthReplaySource(
            sourceLabel, files, unreadable, fromUnixMilliseconds, toUnixMilliseconds, coverage);
    }

    public static string DescribeError(Exception exception, string path)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var name = Path.GetFileName(path);
        // Replaces the quoted full path first and the bare path second, so messages show only the
        // file name.
        return exception.Message.Replace("\"" + path + "\"", "\"" + name + "\"", StringComparison.Ordinal)
            .Replace(path, name, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gives "parent/file", for example "SYM/day.bin" for ".../SYM/day.bin".
    /// </summary>
    private static string FormatFileName(string p) => (Path.GetFileName(Path.GetDirectoryName(p)) ?? "") + "/" + Path.GetFileName(p);

    private static long ReadLength(string p)
    {
        try { return new FileInfo(p).Length; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return -1; }
    }

    public IEnumerable<DepthSnapshot> ReadBooks(DateTime fromUtc, DateTime toUtc, int maxLevels)
    {
        // Rejected here, eagerly, because Read is an iterator whose body runs only on enumeration.
        if (maxLevels is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(maxLevels), maxLevels, null);
        // Intersects the requested range with the planned window; a disjoint range leaves to below
        // from and yields nothing.
        var from = Math.Max(_fromUnixMilliseconds, MarketDepthRecordingFormat.ToUnixMilliseconds(fromUtc));
        var to = Math.Min(_toUnixMilliseconds, MarketDepthRecordingFormat.ToUnixMilliseconds(toUtc));
        return Read(from, to, maxLevels);
    }
    private IEnumerable<DepthSnapshot> Read(long from, long to, int levels)
    {
        if (to < from) yield break;
        // One DepthState is shared across every file, so book state carries over from one day's
        // file into the next.
        var state = new DepthState();
        foreach (var slot in _files)
        {
            if (slot.LastTimestamp < from) continue;
            // Stops at the first file starting after the bound, so later files are never opened;
            // this treats _files as ordered by time.
            if (slot.FirstTimestamp > to) yield break;
            // Reopened with the planned length; a file now shorter than planned throws instead of
            // replaying less data.
            using var reader = MarketDepthRecordingReader.Open(slot.Path, slot.Length)
                     ?? throw new InvalidDataException("\"" + slot.Path + "\": depth recording is no longer readable.");
            if (reader.ValidLength < slot.Length)
                throw new InvalidDataException("\"" + slot.Path + "\": depth recording ended early.");
            foreach (var snapshot in reader.ReadBookRange(from, to, levels, state))
                yield return snapshot;
        }
    }

    public string ComputeSha256()
    {
        if (_hash is not null) return _hash;
        // Bind content to each planned size, including what we could not decode. Adding or
        // corrupting arbitrary in-range bytes after planning must make reproduction auditable.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A 128 KiB buffer, reused for every file.
        var buffer = new byte[128 * 1024];
        var unreadableIndex = 0;
        foreach (var slot in _files)
        {
            // Merges by date, hashing every unreadable entry dated before this file ahead of it.
            while (unreadableIndex < _unreadable.Count && _unreadable[unreadableIndex].Date < slot.Date)
                AppendUnreadable(hash, _unreadable[unreadableIndex++]);
            AppendFile(hash, slot, buffer);
        }
        while (unreadableIndex < _unreadable.Count) AppendUnreadable(hash, _unreadable[unreadableIndex++]);
        // Lowercase hex; later calls return the cached value even if files change afterwards.
        return _hash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static void AppendFile(IncrementalHash hash, ReplayFile slot, byte[] buffer)
    {
        // A date, kind and length prefix keeps one file's bytes from being read as another's.
        hash.AppendData(Encoding.UTF8.GetBytes(slot.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            + "|file|" + slot.Length.ToString(CultureInfo.InvariantCulture) + "|"));
        // Shared read, write and delete access lets a recorder keep working on the file while it
        // is hashed.
        using var stream = new FileStream(slot.Path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 128 * 1024, FileOptions.SequentialScan);
        // Reads exactly the planned length: appended bytes are ignored, and a shorter file throws.
        for (var remaining = slot.Length; remaining > 0;)
        {
            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read == 0) throw new InvalidDataException("\"" + slot.Path + "\": depth recording ended early.");
            hash.AppendData(buffer, 0, read);
            remaining -= read;
        }
    }

    /// <summary>
    /// Only the date and planned length are hashed, not the file contents.
    /// </summary>
    private static void AppendUnreadable(IncrementalHash hash, UnreadableFile file) =>
        hash.AppendData(Encoding.UTF8.GetBytes(file.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            + "|unreadable|" + file.Length.ToString(CultureInfo.InvariantCulture) + "|"));

    /// <summary>
    /// Planned identity of a kept file: its valid length, level count and first and last block
    /// timestamps.
    /// </summary>
    private sealed record ReplayFile(string Path, DateOnly Date, long Length, int Levels,
        long? FirstTimestamp, long? LastTimestamp);

    /// <summary>
    /// Length is -1 when the size could not be read; Name and Reason feed the planning warnings.
    /// </summary>
    private sealed record UnreadableFile(DateOnly Date, long Length, string Name, string Reason);
}
