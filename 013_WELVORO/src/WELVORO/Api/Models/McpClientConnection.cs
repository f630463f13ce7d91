/*
 * Describes one tracked MCP client: its key and session, name, agent and transport, remote
 * address, first and last contact times, request count, and the last method, tool and status code
 * seen.
 */
namespace WELVORO.Api.Models;

/// <summary>An MCP client as the connection tracker last saw it.</summary>
public sealed class McpClientConnection
{
    public string ClientKey { get; init; } = string.Empty;
    public string? SessionId { get; init; }
    public string? ClientName { get; init; }
    public string? UserAgent { get; init; }
    public string? Transport { get; init; }
    public string? RemoteAddress { get; init; }
    public DateTime FirstSeenUtc { get; init; }
    public DateTime LastSeenUtc { get; init; }
    public int RequestCount { get; init; }
    public string? LastMethod { get; init; }
    public string? LastToolName { get; init; }
    public int LastStatusCode { get; init; }
}
