/*
 * Reads and checks a JSON ledger of unavailable trade ranges for one cohort, and finds partition
 * files under a ticker's directory. Ledger parsing throws InvalidDataException on any malformed
 * header or entry. It keeps only entries whose scope matches the selection key and whose kind
 * matches one fixed value. The partition helpers all list files recursively, sorted by ordinal
 * path. GetRange and HasCurrentPartitions then read each file's current partitions to find covered
 * times.
 */
using System.Buffers;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    private static IReadOnlyList<UnavailableTradeRange> ParseUnavailableRanges(string ledgerPath, string cohort, string selectionKey, ReadOnlyMemory<byte> bytes)
    {
        using var doc = JsonDocument.Parse(bytes);
        // The root must be an object with an integer version of exactly 1 and a string property
        // equal to the requested cohort; any other shape throws.
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty(StringTable.GetCachedString588(), out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int version) || version != 1 || !doc.RootElement.TryGetProperty(StringTable.GetCachedString589(), out var g) || g.ValueKind != JsonValueKind.String || g.GetString() != cohort)
            throw new InvalidDataException($"{StringTable.GetCachedString590()}{ledgerPath}{StringTable.GetCachedString591()}{cohort}{StringTable.Literal84()}");
        if (!doc.RootElement.TryGetProperty(StringTable.GetCachedString592(), out var ranges) || ranges.ValueKind != JsonValueKind.Array) throw new InvalidDataException(string.Concat(StringTable.GetCachedString590(), ledgerPath, StringTable.GetCachedString593()));
        var result = new List<UnavailableTradeRange>();
        foreach (var r in ranges.EnumerateArray())
        {
            // Every entry must pass this shape check, even ones the next line skips.
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty(StringTable.GetCachedString594(), out var scope) || scope.ValueKind != JsonValueKind.String || !r.TryGetProperty(StringTable.GetCachedString595(), out var kind) || kind.ValueKind != JsonValueKind.String) throw new InvalidDataException(string.Concat(StringTable.GetCachedString590(), ledgerPath, StringTable.GetCachedString596()));
            // Entries for other selection keys or kinds are skipped, not rejected.
            if (scope.GetString() != selectionKey || kind.GetString() != StringTable.GetCachedString597()) continue;
            // Both bounds must parse as UTC DateTimes with the end strictly after the start, and
            // the reason must not be blank.
            if (!r.TryGetProperty(StringTable.GetCachedString598(), out var fNs) || fNs.ValueKind != JsonValueKind.String || !fNs.TryGetDateTime(out DateTime fromNs) || fromNs.Kind != DateTimeKind.Utc || !r.TryGetProperty(StringTable.GetCachedString599(), out var tNs) || tNs.ValueKind != JsonValueKind.String || !tNs.TryGetDateTime(out DateTime toNs) || toNs.Kind != DateTimeKind.Utc || toNs <= fromNs || !r.TryGetProperty(StringTable.GetCachedString600(), out var reason) || reason.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(reason.GetString())) throw new InvalidDataException($"{StringTable.GetCachedString590()}{ledgerPath}{StringTable.GetCachedString601()}{selectionKey}{StringTable.Literal84()}");
            // The message uses the first 12 characters of the cohort, so the cohort needs at least
            // 12.
            result.Add(new UnavailableTradeRange(fromNs, toNs, string.Concat(StringTable.GetCachedString602(), selectionKey, StringTable.GetCachedString603(), fromNs.ToString(StringTable.GetCachedString604()), StringTable.GetCachedString605(), toNs.ToString(StringTable.GetCachedString604()), StringTable.GetCachedString606(), StringTable.GetCachedString607(), reason.GetString(), StringTable.GetCachedString608(), cohort[..12], StringTable.GetCachedString609())));
        }
        return result;
    }
    public static string? GetProviderUnavailableLedgerPath(string root, string? cohort)
    {
        // Only a string of exactly 64 hex digits is accepted, so the cohort cannot carry path
        // separators into the combined path.
        if (cohort is null || cohort.Length != 64 || !cohort.All(Uri.IsHexDigit)) return null;
        // The ledger sits beside the root, under the parent of root's full path, not inside root.
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(root))!, StringTable.GetCachedString610(), cohort, StringTable.GetCachedString611());
    }
    /// <summary>
    /// Moves an inclusive end forward one tick; for example, 23:59:59.9999999 becomes 00:00:00 of
    /// the next day.
    /// </summary>
    public static DateTime InclusiveEndExclusive(DateTime end) => end.AddTicks(1);
    /// <summary>
    /// ManifestPaths does not use its date arguments, so this is true whenever any matching file
    /// exists for the ticker.
    /// </summary>
    public static bool HasPartitions(string root, string ticker, DateTime from, DateTime to) => ManifestPaths(root, ticker, from.AddDays(-1), to).Any();
    /// <summary>
    /// A partition counts if it overlaps the inclusive window, meaning it ends at or after startUtc
    /// and starts at or before endUtc.
    /// </summary>
    internal static bool HasCurrentPartitions(string root, string symbol, DateTime startUtc, DateTime endUtc) => ManifestPaths(root, symbol, startUtc.AddDays(-1), endUtc).SelectMany(path => ReadCurrentPartitions(path).Partitions).Any(p => p.Manifest.EndUtc >= startUtc && p.Manifest.StartUtc <= endUtc);
    public static (DateTime? First, DateTime? Last) GetRange(string root, string ticker)
    {
        ValidatePathSegment(ticker);
        var canonical = Path.Combine(root, ticker.ToLowerInvariant());
        if (!Directory.Exists(canonical)) return (null, null);
        var paths = Directory.EnumerateFiles(canonical, StringTable.Literal163(), SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray();
        DateTime? first = null, last = null;
        // Takes the earliest time from the first file, in ordinal order, that reports one; later
        // files are not read.
        foreach (var path in paths) { first = ReadPointerRange(path).First; if (first.HasValue) break; }
        // Scans from the opposite end so the latest time comes from the last file that reports
        // one.
        foreach (var path in Enumerable.Reverse(paths)) { last = ReadPointerRange(path).Last; if (last.HasValue) break; }
        return (first, last);
    }
    private static (DateTime? First, DateTime? Last) ReadPointerRange(string pointerPath)
    {
        var r = ReadCurrentPartitions(pointerPath).Partitions.Select(PartitionStatisticsOf).Aggregate(default(SelectionStatistics), CombineStats);
        // Stored values are nanoseconds since the Unix epoch; dividing by 100 gives ticks,
        // truncating, so 1,550 ns becomes 15 ticks.
        DateTime? first = r.FirstNs is null ? null : DateTime.UnixEpoch.AddTicks(r.FirstNs.Value / 100);
        DateTime? last = r.LastNs is null ? null : DateTime.UnixEpoch.AddTicks(r.LastNs.Value / 100);
        return (first, last);
    }
    public static IEnumerable<string> ManifestPaths(string root, string ticker, DateTime from, DateTime to)
    {
        ValidatePathSegment(ticker);
        var canonical = Path.Combine(root, ticker.ToLowerInvariant());
        if (!Directory.Exists(canonical)) yield break;
        // Ordinal sorting makes the yield order the same on every platform.
        foreach (var path in Directory.EnumerateFiles(canonical, StringTable.Literal163(), SearchOption.AllDirectories).Order(StringComparer.Ordinal)) yield return path;
    }
}
