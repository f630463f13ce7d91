using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    /// <summary>JSON contract for manifests in v1 and v2 archives.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Counts rows whose timestamp falls in any of the half-open ranges. The minimum is the first
    /// match and the maximum the last, so they are the true extremes only when rows are in
    /// timestamp order. With no ranges or no matches, both counts are zero and both bounds are
    /// null.
    /// </summary>
    private static SelectionStatistics ComputeSelectionStatistics(
        string path, Block block, ExactColumnBlock.Decoded decoded,
        IReadOnlyList<(long Start, long End)> ranges)
    {
        // ToDictionary throws on a duplicate column name.
        var columns = decoded.Columns
            .Select((name, index) => (name, index))
            .ToDictionary(t => t.name, t => t.index, StringComparer.Ordinal);
        // The indexer throws if the decoded block lacks the timestamp column.
        var timestampColumn = columns[StringTable.GetCachedString573()];
        var seq = 0L;
        var zeroSize = 0L;
        var minimum = (long?)null;
        var maximum = (long?)null;
        foreach (var values in decoded.Rows)
            {
                // long.Parse throws on empty or non-integer timestamp text.
                var ts = long.Parse(values[timestampColumn], CultureInfo.InvariantCulture);
                // The end is exclusive: for a range (100, 200), a row at 199 counts and a row at
                // 200 does not.
                if (ranges.Any(r => ts >= r.Start && ts < r.End))
                {
                    if (!minimum.HasValue)
                        minimum = ts;
                    maximum = ts;
                    seq++;
                    // Per-row field parsing runs only when the block declares administrative
                    // zero-size records, so ordinary blocks skip it.
                    if (block.AdministrativeZeroSizeRecords > 0 &&
                        ParseRecordFields(path, columns, values).Item5)
                        zeroSize++;
                }
            }
        return new SelectionStatistics(seq, zeroSize, minimum, maximum);
    }

    private static string? GetColumnText(string columnName, ref CertificateIndex certificate)
    {
        // Empty text is treated the same as an absent column.
        return certificate.OffsetsByName.TryGetValue(columnName, out var index) && certificate.Names[index].Length > 0
            ? certificate.Names[index]
            : null;
    }

    private static long? ParseColumnLong(string columnName, ref CertificateIndex certificate)
    {
        var text = GetColumnText(columnName, ref certificate);
        return text is not null
            ? long.Parse(text, CultureInfo.InvariantCulture)
            : null;
    }

    private static int? ParseColumnInt(string columnName, ref CertificateIndex certificate)
    {
        var value = ParseColumnLong(columnName, ref certificate);
        // The checked cast throws OverflowException for values outside the int range.
        return value == null ? null : checked((int)value.Value);
    }

    private static string? GetRowText(string columnName, ref ParseContext context)
    {
        if (context.OffsetsByName.TryGetValue(columnName, out var index))
        {
            // A row shorter than the column map yields null instead of throwing.
            if (index >= context.Names.Length)
            {
                return null;
            }

            return context.Names[index].Length > 0 ? context.Names[index] : null;
        }

        return null;
    }

    /// <summary>
    ///     Durable description of a complete compact archive.
    ///     The manifest is the publication surface: records and blocks become
    ///     visible only when it is written as complete = true. A v2 archive
    ///     additionally proves replay eligibility with an exact selection
    ///     fingerprint and its ordered source-file windows.
    /// </summary>
    public sealed class Manifest
    {
        public int Version { get; set; } = 1;
        public string StorageSchema { get; set; } = StringTable.GetCachedString622();
        public string Provider { get; set; } = StringTable.GetCachedString623();
        public string Symbol { get; set; } = StringTable.GetCachedString697();

        /// <summary>
        /// Each new instance gets a fresh Guid, and JSON that carries a generation overwrites it.
        /// </summary>
        public string Generation { get; set; } = Guid.NewGuid().ToString(StringTable.Literal244());

        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
        public bool Complete { get; set; }
        public string SourceObjectKey { get; set; } = StringTable.GetCachedString697();
        public string Transport { get; set; } = StringTable.LoadText956();
        public string SourceOrdinalBasis { get; set; } = StringTable.LoadText957();

        /// <summary>Hash of the exact archived object bytes after zstd decompression.</summary>
        public string SourceSha256 { get; set; } = StringTable.GetCachedString697();

        public long SourceRecords { get; set; }
        public long Records { get; set; }
        /// <summary>Archive-only editor minimums preserved outside the block body; zero for ordinary Databento-shaped data.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public long AdministrativeZeroSizeRecords { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ReplayQualityPolicy { get; set; }
        public string SelectionFingerprint { get; set; }
        public List<SelectionWindow> SelectionWindows { get; set; }

        /// <summary>
        ///     Explicit covering/pre-window selection metadata from an older exact report, without replay trust.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<SelectionWindow>? UnverifiedSelectionWindows { get; set; }
        /// <summary>Identifies the accepted block set for coherent independent readers.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BlockGeneration { get; set; }

        /// <summary>Excluded from the published JSON.</summary>
        [JsonIgnore] internal IReadOnlyList<SelectionWindow>? ActiveSelectionWindows { get; set; }
        [JsonIgnore] internal IReadOnlyList<SelectionWindow>? LegacyUnverifiedSelectionWindows { get; set; }

        /// <summary>
        /// Defaults to an empty list, so a manifest without blocks deserializes to empty rather
        /// than null.
        /// </summary>
        public List<Block> Blocks { get; set; } = [];

        /// <summary>True when the manifest's half-open range shares time with [startUtc, endUtc).</summary>
        public bool Overlaps(DateTime startUtc, DateTime endUtc) => StartUtc < endUtc && startUtc < EndUtc;
    }

    /// <summary>One selected source-file membership window; half-open [StartUtc, EndUtc).</summary>
    public sealed record SelectionWindow(
        DateTime StartUtc,
        DateTime EndUtc,
        string SecurityIdentity);

    public sealed partial record Block(
        string Path,
        int Records,
        int BodyBytes,
        long Bytes,
        string Sha256,
        long FirstNs,
        long LastNs,
        long FirstSourceOrdinal,
        long LastSourceOrdinal,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        long AdministrativeZeroSizeRecords = 0L);
}
