/*
 * Turns a manifest's source receipts into a sorted, merged list of covered time ranges, which can
 * then be checked for gaps or containment and formatted as text. BuildSummary feeds the merged
 * list into the gap search and combines the result with DescribeManifest to decide full-day replay
 * coverage. The remaining helpers build per-day archive directory paths, convert times to Unix
 * nanoseconds, hash bytes, and open or read files under a size limit.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    internal static IReadOnlyList<(DateTime Start, DateTime End)> MergeCoverage(ArchiveManifest manifest)
    {
        if (manifest.Sources.Count == 0)
        {
            // With no source receipts, the manifest's own start-to-end span is treated as the
            // whole coverage.
            return [(manifest.StartUtc, manifest.EndUtc)];
        }
        List<(DateTime Start, DateTime End)> raw = [];
        foreach (SourceReceipt source in manifest.Sources)
        {
            // A Surface receipt that stored no records and carries no selection data adds no
            // coverage.
            if (source.Transport == "Surface" && source.StoredRecords == 0 &&
                source.SelectionFingerprint == null && source.SelectionWindows == null)
            {
                continue;
            }
            // Proven windows win over declared ones, and each window is clipped to the receipt's
            // coverage span, with empty or inverted results dropped.
            IReadOnlyList<SelectionWindow>? selectionWindows = source.ProvenSelectionWindows ?? source.SelectionWindows;
            if (selectionWindows == null)
            {
                raw.Add((source.CoverageStartUtc, source.CoverageEndUtc));
                continue;
            }
            foreach (SelectionWindow window in selectionWindows)
            {
                DateTime start = window.StartUtc > source.CoverageStartUtc ? window.StartUtc : source.CoverageStartUtc;
                DateTime end = window.EndUtc < source.CoverageEndUtc ? window.EndUtc : source.CoverageEndUtc;
                if (end > start)
                {
                    raw.Add((start, end));
                }
            }
        }
        List<(DateTime Start, DateTime End)> merged = [];
        // Ranges are sorted by start, and one starting at or before the last merged end, touching
        // included, extends it: 00:00–02:00 and 02:00–05:00 become 00:00–05:00.
        foreach ((DateTime Start, DateTime End) in raw.OrderBy(static value => value.Start))
        {
            if (merged.Count > 0 && Start <= merged[^1].End)
            {
                merged[^1] = (merged[^1].Start, End > merged[^1].End ? End : merged[^1].End);
                continue;
            }
            merged.Add((Start, End));
        }
        return merged;
    }

    internal static (DateTime Start, DateTime End)? FindFirstCoverageGap(
        IReadOnlyList<(DateTime Start, DateTime End)> coverage,
        DateTime start,
        DateTime end)
    {
        if (end <= start)
        {
            return null;
        }
        // The cursor marks how far coverage is proven, so the input must be sorted by start as
        // MergeCoverage returns it. For example, coverage 00–02 and 03–06 checked over 00–06 moves
        // the cursor to 02, then returns the gap 02–03.
        DateTime cursor = start;
        foreach ((DateTime Start, DateTime End) in coverage)
        {
            if (End <= cursor)
            {
                continue;
            }
            if (Start > cursor)
            {
                return (cursor, Start < end ? Start : end);
            }
            cursor = End;
            if (cursor >= end)
            {
                break;
            }
        }
        // Coverage ending before the requested end leaves a tail gap from the cursor to the end.
        return cursor < end ? (cursor, end) : null;
    }

    internal static bool Contains(
        IReadOnlyList<(DateTime Start, DateTime End)> outer,
        IReadOnlyList<(DateTime Start, DateTime End)> inner)
    {
        // Each inner range must fit inside a single outer range, so one spanning two unmerged
        // neighbours fails, and an empty inner list passes.
        return inner.All(value => outer.Any(container => container.Start <= value.Start && container.End >= value.End));
    }

    internal static string FormatCoverage(IReadOnlyList<(DateTime Start, DateTime End)> coverage)
    {
        return coverage.Count == 0
            ? "none"
            : string.Join(",", coverage.Select(value => $"{value.Start:O}..{value.End:O}"));
    }

    private static Summary BuildSummary(ArchiveManifest manifest)
    {
        return new Summary(
            manifest.Symbol,
            manifest.StartUtc,
            manifest.EndUtc,
            manifest.Complete,
            manifest.Records,
            manifest.Blocks.FirstOrDefault(static block => block.FirstNs != null)?.FirstNs,
            manifest.Blocks.LastOrDefault(static block => block.LastNs != null)?.LastNs,
            checked(manifest.ManifestBytes + manifest.Blocks.Sum(static block => block.Bytes)),
            manifest.Sources
        ) {
            StorageSchema = manifest.StorageSchema,
            EligibilityPolicy = manifest.EligibilityPolicy,
            OmittedSourceFields = manifest.OmittedSourceFields,
            HasFullDayReplayCoverage = manifest.Complete &&
                                       DescribeManifest(manifest) == null &&
                                       !FindFirstCoverageGap(MergeCoverage(manifest), manifest.StartUtc, manifest.EndUtc).HasValue
        };
    }

    internal static string BuildArchivePath(string root, string value, DateTime date)
    {
        // Rejecting empty names, dot names, invalid file-name characters and both separators keeps
        // the lowercased value a single directory directly under the root.
        bool reserved = value.Length == 0 || value == "." || value == "..";
        if (reserved ||
            value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.Contains('/') || value.Contains('\\'))
        {
            throw new ArgumentException("Bundle root must be a raw Storage/Replay root or one safe sibling name.",
                nameof(value));
        }
        return Path.Combine(Path.GetFullPath(root), value.ToLowerInvariant(),
            date.ToString(MassiveConstants.DateFormat, CultureInfo.InvariantCulture));
    }

    internal static long ToUnixNanoseconds(DateTime value)
    {
        // A tick is 100 ns, so ticks since the epoch times 100 gives nanoseconds, and checked
        // throws for dates too far out for a long.
        return checked((value.Ticks - DateTime.UnixEpoch.Ticks) * 100);
    }

    internal static string ComputeSha256Hex(ReadOnlySpan<byte> value)
    {
        // The result is 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(value));
    }

    internal static FileStream OpenSequentialRead(string path)
    {
        // FileShare.Delete lets other handles delete or rename the file while this stream is open.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
    }

    private static async Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = OpenSequentialRead(path);
        long? length = BoundedLength(stream);
        // An unknown length or one above 256 MiB throws before the buffer is allocated, which also
        // keeps the int cast below in range.
        if (length is null or > 256L * 1024 * 1024)
        {
            throw new InvalidDataException("Massive manifest exceeds its hard input limit.");
        }
        byte[] value = new byte[(int)length.Value];
        await stream.ReadExactlyAsync(value, cancellationToken).ConfigureAwait(false);
        return value;
    }

    private static bool AreIndexListsEqual(IReadOnlyList<int>? left, IReadOnlyList<int>? right)
    {
        // Two null lists count as equal, null against non-null does not, and otherwise elements
        // are compared in order.
        if (left != null)
        {
            return right != null && left.SequenceEqual(right);
        }
        return right == null;
    }
}
