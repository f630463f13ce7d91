using System.Text.Json.Nodes;

namespace WELVORO.Api.Models;

/// <summary>A UI command sent to the connected terminals over the WebSocket.</summary>
public sealed record UiCommandWsMessage
{
    public string Type { get; init; } = "ui-command";
    public string CommandId { get; init; } = "";
    public string Command { get; init; } = "";
    public string Target { get; init; } = "";
    public JsonObject Args { get; init; } = new();
}

/// <summary>Whether a UI command reached a terminal.</summary>
public sealed record UiCommandDelivery;
