namespace WELVORO.Api.Models;

/// <summary>A stored chart drawing, keyed by its id.</summary>
public sealed record ChartDrawingRecord
{
    public string Id { get; init; } = "";
}
