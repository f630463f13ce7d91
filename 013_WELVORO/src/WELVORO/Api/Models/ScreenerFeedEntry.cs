namespace WELVORO.Api.Models;

/// <summary>One feed/market combination the screener can read bars from.</summary>
public sealed record ScreenerFeedEntry
{
    public required string Market { get; init; }
    public required string AssetClass { get; init; }
    public required string Label { get; init; }
    public string? ProviderId { get; init; }
}
