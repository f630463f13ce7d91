namespace WELVORO.Api.Models;

/// <summary>The outcome of an operation an MCP tool asked for: the id it acted on, its status and a message.</summary>
public sealed class WelvoroOperationResponse
{
    public string Id { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string? Message { get; init; }
}
