/*
 * Answers which time ranges of market data an archive already holds, using a JSON index stored
 * beside the archive file. Reads turn a missing, malformed, stale-version or foreign-path index
 * into an empty snapshot, so the caller falls back to a provider query. Receipts are filtered by
 * identity, recheck instant and archive fingerprint, sorted by start, then walked to find the gaps
 * in a requested window. Provisional ranges are kept apart from receipts and are merged per
 * identity whenever they are read or appended. The public write methods forward to recording
 * helpers.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class MarketDataCoverage
{
    public const string FileSuffix = ".query-coverage.json";

    public static (DateTime FromUtc, DateTime ToUtc) AlignToStoragePeriod(DateTime fromUtc, DateTime toUtc, long periodTicks)
    {
        EnsureUtcOrder(fromUtc, toUtc);
        if (periodTicks <= 0L) throw new ArgumentOutOfRangeException(StringTable.LoadText771());
        // Both ends are inclusive ticks widened to whole periods. For periodTicks 10, from 23 and
        // to 47: aligned is 20, offset 7, tail 2, end 49, giving [20, 49].
        long aligned = fromUtc.Ticks - (fromUtc.Ticks % periodTicks);
        long offset = toUtc.Ticks % periodTicks;
        long tail = periodTicks - offset - 1L;
        // Clamps at DateTime.MaxValue instead of adding, because toUtc.Ticks + tail could exceed
        // the largest valid tick count.
        long end = tail > DateTime.MaxValue.Ticks - toUtc.Ticks ? DateTime.MaxValue.Ticks : toUtc.Ticks + tail;
        return (new DateTime(aligned, DateTimeKind.Utc), new DateTime(end, DateTimeKind.Utc));
    }

    public static IReadOnlyList<MarketDataCoverageReceipt> Read(
        string archivePath, MarketDataCoverageIdentity identity, DateTime? nowUtc = null)
    {
        // Without an explicit nowUtc the filter uses the current clock, so results can change over
        // time; pass nowUtc to get repeatable answers.
        var filter = new IdentityRecheckFilter
        {
            Identity = identity,
            RecheckAfter = nowUtc ?? DateTime.UtcNow,
            Archive = ComputeArchiveFingerprint(archivePath)
        };
        return ReadEntries(archivePath).Where(filter.Matches)
            .Select(CachedSelectors.Instance.GetReceipt)
            .OrderBy(CachedSelectors.Instance.GetReceiptFromUtc).ToArray();
    }

    public static IReadOnlyList<MarketDataCoverageRange> ReadProvisional(string archivePath, MarketDataCoverageIdentity identity)
    {
        // Only the identity is checked here, with no archive fingerprint or recheck time, and the
        // rows were already merged per identity by ReadArchive.
        var matcher = new IdentityMatcher { ExpectedIdentity = identity };
        return ReadArchive(archivePath).Provisional
            .Where(matcher.Matches).Select(CachedSelectors.Instance.ToRange).ToArray();
    }

    public static IReadOnlyList<MarketDataCoverageIdentity> ReadArchiveBoundProvenance(string archivePath)
    {
        var matcher = new ArchiveMatcher { Archive = ComputeArchiveFingerprint(archivePath) };
        // A null fingerprint yields no identities at all; otherwise each matching identity appears
        // once, however many entries it has.
        return matcher.Archive is null
            ? Array.Empty<MarketDataCoverageIdentity>()
            : ReadEntries(archivePath).Where(matcher.MatchesArchive)
                .Select(CachedSelectors.Instance.GetIdentity).Distinct().ToArray();
    }

    public static bool Covers(
        string archivePath, MarketDataCoverageIdentity identity,
        DateTime fromUtc, DateTime toUtc, DateTime? nowUtc = null)
        => GetUncoveredRanges(archivePath, identity, fromUtc, toUtc, nowUtc).Count == 0;

    public static IReadOnlyList<MarketDataCoverageRange> GetUncoveredRanges(
        string archivePath, MarketDataCoverageIdentity identity,
        DateTime fromUtc, DateTime toUtc, DateTime? nowUtc = null)
        => GetUncoveredRanges(fromUtc, toUtc, Read(archivePath, identity, nowUtc));

    /// <summary>
    /// Walks receipts in start order with a cursor at the first uncovered tick. Request [0,100]
    /// with receipts [10,30], [20,50] and [60,120] gives [0,9] and [51,59]. No receipts gives the
    /// whole request.
    /// </summary>
    public static IReadOnlyList<MarketDataCoverageRange> GetUncoveredRanges(
        DateTime fromUtc, DateTime toUtc, IEnumerable<MarketDataCoverageReceipt> receipts)
    {
        EnsureUtcOrder(fromUtc, toUtc);
        var missing = new List<MarketDataCoverageRange>();
        DateTime next = fromUtc;
        foreach (var covered in receipts.OrderBy(CachedSelectors.Instance.GetReceiptStartUtc))
        {
            // Skips receipts that end before the cursor, since they add nothing new.
            if (covered.ToUtc < next) continue;
            if (covered.FromUtc > toUtc) break;
            if (covered.FromUtc > next) missing.Add(new MarketDataCoverageRange(next, covered.FromUtc.AddTicks(-1L)));
            // Returning here also keeps the next line from calling AddTicks on a ToUtc of
            // DateTime.MaxValue, because such a receipt always reaches toUtc.
            if (covered.ToUtc >= toUtc) return missing;
            next = covered.ToUtc.AddTicks(1L);
        }
        // Reached when the receipts stop before toUtc. next is still at most toUtc, because it
        // only advances past receipts that end before toUtc.
        missing.Add(new MarketDataCoverageRange(next, toUtc));
        return missing;
    }

    public static IReadOnlyList<MarketDataCoverageRange> WithoutRangesOffGrid(
        IReadOnlyList<MarketDataCoverageRange> ranges, TimeSpan grid)
    {
        var context = new GridFilterContext { Window = grid };
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(context.Window.Ticks, StringTable.LoadText772());
        // An empty input comes back as the same instance instead of a new array.
        return ranges.Count == 0
            ? ranges
            : ranges.Where(context.IsWithinWindow).ToArray();
    }

    /// <summary>
    /// Finds the first grid multiple at or after fromUtc. With a 10-tick grid and from 23, the
    /// candidate is 30, so to 29 gives false and to 30 gives true. A reversed range always gives
    /// false. The grid must be positive, or the modulo divides by zero.
    /// </summary>
    private static bool HasGridPointWithin(DateTime fromUtc, DateTime toUtc, TimeSpan grid)
    {
        if (toUtc < fromUtc) return false;
        long offset = fromUtc.Ticks % grid.Ticks;
        return offset == 0L || fromUtc.Ticks + (grid.Ticks - offset) <= toUtc.Ticks;
    }

    public static Task PreserveAfterArchiveRewriteAsync(
        string archivePath, MarketDataCoverageIdentity identity,
        IReadOnlyList<MarketDataCoverageReceipt> retainedReceipts, CancellationToken token,
        MarketDataCoverageRange? provisional = null)
        => RecordAsync(identity, retainedReceipts, provisional!, archivePath, token);

    public static Task MarkProvisionalAsync(
        string archivePath, MarketDataCoverageIdentity identity, MarketDataCoverageRange range,
        CancellationToken token)
        => AddProvisionalCoverageAsync(identity, range, archivePath, token);

    public static Task InvalidateRangeAsync(
        string archivePath, MarketDataCoverageIdentity identity, DateTime fromUtc, DateTime toUtc,
        CancellationToken token)
        => AddCoverageAsync(identity, fromUtc, toUtc, archivePath, token);

    public static Task RecordCompletedQueryAsync(
        string archivePath, MarketDataCoverageIdentity identity, DateTime fromUtc, DateTime toUtc,
        long observationCount, CancellationToken token,
        IReadOnlyList<MarketDataCoverageReceipt>? retainedReceipts = null, DateTime? recheckAfterUtc = null,
        MarketDataCoverageRange? provisional = null)
        => RecordSuccessAsync(identity, fromUtc, toUtc, provisional, archivePath, observationCount, recheckAfterUtc, retainedReceipts, token);

    private static IReadOnlyList<FingerprintedCoverageEntry> ReadEntries(string archivePath)
        => ReadArchive(archivePath).Entries;

    private static CoverageSnapshot ReadArchive(string archivePath)
    {
        var empty = new CoverageSnapshot(Array.Empty<FingerprintedCoverageEntry>(), Array.Empty<ProvisionalRecord>());
        // The index path is the archive path plus a fixed suffix.
        var path = archivePath + StringTable.LoadText773();
        if (!File.Exists(path)) return empty;
        try
        {
            var index = JsonSerializer.Deserialize<ArchiveFile>(File.ReadAllBytes(path), jsonOptions);
            // The stored path must match the archive's full path ignoring case, so an index copied
            // alongside a different archive is not used.
            return index is not null && index.Version == 1 && string.Equals(
                       index.ArchivePath, Path.GetFullPath(archivePath), StringComparison.OrdinalIgnoreCase)
                   && index.Entries is not null
                ? new(index.Entries.Where(CachedSelectors.Instance.IsReceiptWellFormed).ToArray(),
                      FilterProvisional(index.Provisional))
                : empty;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // The cache only removes a possible fetch; a malformed or temporarily unreadable receipt
            // must never suppress the authoritative provider query.
            return empty;
        }
    }

    /// <summary>
    /// A missing provisional list becomes empty. Otherwise ill-formed ranges are dropped before
    /// merging.
    /// </summary>
    private static IReadOnlyList<ProvisionalRecord> FilterProvisional(
        IReadOnlyList<ProvisionalRecord>? provisional)
        => provisional is null
            ? Array.Empty<ProvisionalRecord>()
            : MergeProvisional(provisional.Where(CachedSelectors.Instance.IsRangeWellFormed));

    /// <summary>
    /// A null range leaves the rows untouched; otherwise the whole list is merged again with the
    /// new row included.
    /// </summary>
    private static IReadOnlyList<ProvisionalRecord> AppendProvisional(
        IReadOnlyList<ProvisionalRecord> rows, MarketDataCoverageIdentity identity,
        MarketDataCoverageRange? range)
        => range is null ? rows : MergeProvisional(rows.Append(new ProvisionalRecord(
            identity, range.FromUtc, range.ToUtc)));

    /// <summary>
    /// Per identity, rows sorted by start are merged when they overlap or touch, so [0,9] and
    /// [10,20] become [0,20], while [0,9] and [11,20] stay separate.
    /// </summary>
    private static IReadOnlyList<ProvisionalRecord> MergeProvisional(
        IEnumerable<ProvisionalRecord> rows)
    {
        var merged = new List<ProvisionalRecord>();
        foreach (var group in rows.GroupBy(CachedSelectors.Instance.GetRangeIdentity))
        {
            ProvisionalRecord? current = null;
            foreach (var row in group.OrderBy(CachedSelectors.Instance.GetRangeFromUtc))
            {
                if (current is null) current = row;
                else if (row.FromUtc <= (current.ToUtc == DateTime.MaxValue ? current.ToUtc : current.ToUtc.AddTicks(1)))
                {
                    // A row that lies inside current leaves its end unchanged, so merging never
                    // shrinks a range.
                    if (row.ToUtc > current.ToUtc) current = current with { ToUtc = row.ToUtc };
                }
                else
                {
                    merged.Add(current);
                    current = row;
                }
            }
            if (current is not null) merged.Add(current);
        }
        return merged;
    }
}
