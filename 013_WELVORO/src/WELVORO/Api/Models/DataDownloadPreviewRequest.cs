namespace WELVORO.Api.Models;

/// <summary>A download to size up before it runs: provider, symbols, resolution and date range.</summary>
public sealed record DataDownloadPreviewRequest
{
    public string Provider { get; init; } = "";
    public List<string>? Symbols { get; init; }
    public string? Resolution { get; init; }
    public DateTime FromDate { get; init; }
    public DateTime ToDate { get; init; }
    public string? Market { get; init; }
    public string? AssetClass { get; init; }
}

/// <summary>Per symbol: the local file, where a download writes it, and the expected size.</summary>
public sealed record DataDownloadPreviewResponse
{
    public string Provider { get; init; } = "";
    public string Resolution { get; init; } = "";
    public List<DataDownloadPreviewItemDto> Items { get; init; } = [];
}

public sealed record DataDownloadPreviewItemDto
{
    public string Symbol { get; init; } = "";
    public string? ExistingPath { get; init; }
    public string? TargetPath { get; init; }
    public DateTime? LocalFirstUtc { get; init; }
    public DateTime? LocalLastUtc { get; init; }
    public long? EstimatedRecords { get; init; }
    public long? EstimatedBytes { get; init; }
}
