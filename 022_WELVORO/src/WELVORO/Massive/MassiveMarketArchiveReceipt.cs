/*
 * Describes one archived dataset object for a UTC day as a settable property bag, so
 * System.Text.Json can fill it while any property missing from the input keeps its initializer
 * default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Massive;

public sealed class MassiveMarketArchiveReceipt
{
    /// <summary>
    /// A receipt whose input omits the version is read as version 2.
    /// </summary>
    public int Version { get; set; } = 2;
    public string Provider { get; set; } = "polygon";
    public string Transport { get; set; } = "flatfiles";
    public string Dataset { get; set; } = "";
    public DateTime DayUtc { get; set; }
    public string DateBasis { get; set; } = "file-date-utc-session-context-only";
    public DateTime CoverageStartUtc { get; set; }
    public DateTime CoverageEndUtc { get; set; }
    public string ObjectKey { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long StoredBytes { get; set; }
    public long Records { get; set; }
    public long? FirstNs { get; set; }
    public long? LastNs { get; set; }
    public DateTime VerifiedAtUtc { get; set; }
    /// <summary>
    /// Symbol keys compare ordinally, so differently cased symbols become separate entries.
    /// </summary>
    public Dictionary<string, long> Symbols { get; set; } =
        new(StringComparer.Ordinal);
    public string? GzipValidationPolicy { get; set; }
}
