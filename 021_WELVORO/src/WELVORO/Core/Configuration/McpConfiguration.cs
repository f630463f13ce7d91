/*
 * Settings for an MCP endpoint at /mcp, enabled and loopback-only by default, with recent-request
 * and recent-client limits of 250 and 50.
 */
namespace WELVORO.Core.Configuration;

public sealed class McpConfiguration
{
    public bool Enabled { get; set; } = true;

    public string ServerName { get; set; } = "GalsaVo.Mcp";

    public string HttpPath { get; set; } = "/mcp";

    public bool RequireLoopback { get; set; } = true;

    public int MaxRecentRequests { get; set; } = 250;

    public int MaxRecentClients { get; set; } = 50;
}
