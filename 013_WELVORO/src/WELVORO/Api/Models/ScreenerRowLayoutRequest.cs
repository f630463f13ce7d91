namespace WELVORO.Api.Models;

/// <summary>The grid's items top to bottom; ItemKind is "group", "text" or a row kind.</summary>
public sealed record ScreenerRowLayoutRequest
{
    public List<ScreenerRowLayoutEntry> Entries { get; init; } = [];
}

public sealed record ScreenerRowLayoutEntry
{
    public string ItemId { get; init; } = string.Empty;
    public string? ItemKind { get; init; }
}

public sealed record ScreenerRowLayoutResponse
{
    public bool LayoutApplied { get; init; }
}
