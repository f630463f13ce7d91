/*
 * Reports the MCP server's state: its name, HTTP path and full URL, runtime settings, hourly
 * activity, the stdio launcher, connected clients, recent requests, connection snippets and the
 * tool list, whose Tool entries come from the ModelContextProtocol library.
 */
using WELVORO.Api.Mcp;
using ModelContextProtocol.Protocol;

namespace WELVORO.Api.Models;

/// <summary>Answer of <c>GET /api/mcp/status</c>; <see cref="HttpPath"/> is the MCP endpoint's path.</summary>
public sealed class McpServerStatusResponse
{
    /// <summary>
    /// Unlike the other models here, members have public setters, so the status can be filled in
    /// after construction.
    /// </summary>
    public string ServerName { get; set; } = string.Empty;
    public string HttpPath { get; set; } = string.Empty;
    public string HttpUrl { get; set; } = string.Empty;
    public McpRuntimeSettings? Settings { get; set; }
    public DateTime RetrievedAtUtc { get; set; }
    public McpHourlyActivity HourlyActivity { get; set; } = new();
    public string? StdioProjectPath { get; set; }
    public bool StdioLauncherAvailable { get; set; }
    public int ActiveClientCount { get; set; }
    public int ToolCount { get; set; }
    public List<McpClientConnection> Clients { get; set; } = [];
    public List<McpRequestLogEntry> RecentRequests { get; set; } = [];
    public List<McpConnectionSnippet> ConnectionSnippets { get; set; } = [];
    public List<Tool> Tools { get; set; } = [];
}
