/*
 * Data shapes for a versioned capacity plan tied to a cohort by its SHA-256 hash, holding
 * byte-size estimates for a UTC range plus pilot receipts keyed by dataset and source date.
 */
namespace WELVORO.Massive;

public sealed class MassiveFilteredArchiveCapacityPlan
{
    public int Version { get; set; } = 2;
    public string CohortSha256 { get; set; } = "";
    /// <summary>
    /// Schema and transport defaults are the MassiveCaptureProfile constants, read each time a plan
    /// is constructed.
    /// </summary>
    public string TradeSchema { get; set; } = MassiveCaptureProfile.TradeSchema;
    public string QuoteSchema { get; set; } = MassiveCaptureProfile.QuoteSchema;
    public string TradeArchiveTransport { get; set; } = MassiveCaptureProfile.TradeArchiveTransport;
    public bool FastCompression { get; set; }
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public long EstimatedPayloadBytes { get; set; }
    public long LargestSourceObjectBytes { get; set; }
    public long RequiredFreeBytes { get; set; }
    public MassiveFilteredArchivePilotReceipt[] PilotReceipts { get; set; } = [];
}

public sealed record MassiveFilteredArchivePilotReceipt(
    string Dataset,
    DateOnly SourceDate,
    string Sha256);
