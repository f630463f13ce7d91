using System.Text.Json;

namespace WELVORO.Api.Models;

/// <summary>A stored chart workspace, keyed by its id and owned by the source that wrote it.</summary>
public sealed record WorkspaceChartsRecord
{
    public string Id { get; init; } = "";
    public string? Source { get; init; }
    /// <summary>Changes on every stored change; a delete may name the version it expects.</summary>
    public string Version { get; init; } = "";
    /// <summary>The workspace's charts as the terminal sends them, indicator sources included.</summary>
    public List<JsonElement> Charts { get; init; } = [];
    public DateTimeOffset UpdatedAtUtc { get; init; }
}
