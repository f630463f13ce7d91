namespace WELVORO.Api.Models;

/// <summary>
/// What the header of a Data Library file or archive folder says: size, version, record count and
/// type, time span and the gap scan.
/// </summary>
public sealed record DataFileHeaderResponse
{
    public string Path { get; init; } = "";
    public long Bytes { get; init; }
    public DateTime LastWriteUtc { get; init; }
    public int Version { get; init; }
    public long? RecordCount { get; init; }
    public string TimeZone { get; init; } = "";
    public int RecordTypeCode { get; init; }
    public string RecordType { get; init; } = "";
    public string Timeframe { get; init; } = "";
    public DateTime? FirstUtc { get; init; }
    public DateTime? LastUtc { get; init; }
    public bool LengthMatches { get; init; }
    public string EmbeddedDataBasis { get; init; } = "";
    public DataFileGapSummaryDto Gaps { get; init; } = new();
}

/// <summary>Whether a file's bars were scanned for gaps, and what was found.</summary>
public sealed record DataFileGapSummaryDto
{
    public bool ScanComplete { get; init; }
}
