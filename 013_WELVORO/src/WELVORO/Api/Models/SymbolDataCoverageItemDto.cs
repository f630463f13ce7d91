namespace WELVORO.Api.Models;

/// <summary>One stored series of a symbol in the Data Library: its resolution, feed, file and span.</summary>
public sealed record SymbolDataCoverageItemDto
{
    public string Resolution { get; init; } = "";
    public string Feed { get; init; } = "";
    public string Path { get; init; } = "";
    public DateTime? FirstUtc { get; init; }
    public DateTime? LastUtc { get; init; }
    public long? Records { get; init; }
    public long FileBytes { get; init; }
    public string Status { get; init; } = "";
}
