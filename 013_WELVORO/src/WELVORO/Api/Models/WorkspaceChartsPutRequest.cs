using System.Text.Json;

namespace WELVORO.Api.Models;

/// <summary>The body of a request that creates or replaces a chart workspace.</summary>
public sealed record WorkspaceChartsPutRequest
{
    public string? Source { get; init; }
    public List<JsonElement>? Charts { get; init; }
}
