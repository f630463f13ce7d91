using System.Text.Json.Nodes;

namespace WELVORO.Api.Models;

/// <summary>A request to run a catalogued UI command: its name or alias, its arguments and, optionally, the window it targets.</summary>
public sealed record UiInvokeCommandRequest
{
    public string? Command { get; init; }
    public JsonObject? Args { get; init; }
    public string? Target { get; init; }
}
