namespace WELVORO.Screener.Models;

/// <summary>Per-text-row metadata: the (Id, Text, Order, GroupId) tuple of a free-text annotation row.</summary>
public sealed record ScreenerTextRowSpec
{
    public required string Id { get; init; }
    public required string Text { get; init; }
    /// <summary>
    /// Defaults to zero when unset, so unordered text rows share one value.
    /// </summary>
    public int Order { get; init; }
    public string? GroupId { get; init; }
}
