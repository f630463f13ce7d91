using WELVORO.Api.Models;

namespace WELVORO.Api.Mcp;

/// <summary>What the MCP tools ask of WELVORO, served in this process or over its REST API.</summary>
public interface IWelvoroMcpFacade
{
    Task<LiveSessionStartResponse> StartLiveSessionAsync(LiveSessionStartRequest request);
}
