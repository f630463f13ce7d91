/*
 * Data shape for a receipt of a filtered capture, recording its cohort hash, source fingerprint,
 * selected record and byte totals, and per-symbol counts.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Massive;

public sealed class MassiveFilteredSourceReceipt
{
    public int Version { get; set; } = 1;
    public string CohortSha256 { get; set; } = "";
    public string SourceFingerprintId { get; set; } = "";
    public MassiveMarketArchiveReceipt Source { get; set; } = new();
    public long SelectedRecords { get; set; }
    public long SelectedBytes { get; set; }
    /// <summary>
    /// Omitted from JSON when null, so untimed receipts carry no such field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CaptureSeconds { get; set; }

    /// <summary>
    /// All three dictionaries compare keys ordinally, so keys differing only in case stay distinct.
    /// </summary>
    public Dictionary<string, string> ManifestHashes { get; set; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, long> SelectedSymbolRecords { get; set; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, MassiveMarketArchiveReceipt> TradeSourceOverrides { get; set; } =
        new(StringComparer.Ordinal);
}
