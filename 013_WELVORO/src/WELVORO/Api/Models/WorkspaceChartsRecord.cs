namespace WELVORO.Api.Models;

/// <summary>A stored chart workspace, keyed by its id and owned by the source that wrote it.</summary>
public sealed record WorkspaceChartsRecord
{
    public string Id { get; init; } = "";
    public string? Source { get; init; }
}
