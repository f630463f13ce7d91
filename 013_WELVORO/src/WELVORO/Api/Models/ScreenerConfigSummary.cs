namespace WELVORO.Api.Models;

/// <summary>A stored screener configuration as listed: its name, description, save time and size.</summary>
public sealed record ScreenerConfigSummary
{
    public required string Name { get; init; }
    public string? Description { get; init; }
    public DateTime SavedAtUtc { get; init; }
    public int RowCount { get; init; }
    public int ColumnCount { get; init; }
}
