/*
 * Lists the tools registered in the MCP server options by their protocol descriptions, or none
 * when no collection is set.
 */
using Microsoft.Extensions.Options;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace WELVORO.Api.Mcp;

/// <summary>The tools registered with the MCP server.</summary>
public sealed class McpToolCatalog(IOptions<McpServerOptions> options)
{
    public IReadOnlyList<Tool> GetTools() =>
        options.Value.ToolCollection?.Select(tool => tool.ProtocolTool).ToList() ?? [];
}
