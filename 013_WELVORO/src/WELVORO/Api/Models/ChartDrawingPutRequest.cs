using System.Text.Json;

namespace WELVORO.Api.Models;

/// <summary>The body of a request that creates or replaces a chart drawing.</summary>
public sealed record ChartDrawingPutRequest
{
    public string? Scope { get; init; }
    public JsonElement Drawing { get; init; }
    /// <summary>When the terminal made the change; an older change than the stored one is not applied.</summary>
    public DateTimeOffset? UpdatedAtUtc { get; init; }
}
