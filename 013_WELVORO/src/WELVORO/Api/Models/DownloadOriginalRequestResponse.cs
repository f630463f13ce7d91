using System.Text.Json.Nodes;

namespace WELVORO.Api.Models;

/// <summary>The sanitized request a provider download job was started with.</summary>
public sealed record DownloadOriginalRequestResponse
{
    public string Provider { get; init; } = string.Empty;
    public string JobId { get; init; } = string.Empty;
    public DateTime CapturedAtUtc { get; init; }
    public JsonObject Request { get; init; } = new();
}
