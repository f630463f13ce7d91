using System.Text.Json;

namespace WELVORO.Api.Models;

/// <summary>A stored chart drawing, keyed by its id; a deleted drawing stays as a tombstone for a while.</summary>
public sealed record ChartDrawingRecord
{
    public string Id { get; init; } = "";
    /// <summary>The chart the drawing belongs to, as the terminal names it.</summary>
    public string? Scope { get; init; }
    public JsonElement? Drawing { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public bool Deleted { get; init; }
}
