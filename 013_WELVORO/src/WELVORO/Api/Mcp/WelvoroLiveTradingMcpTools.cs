using WELVORO.Api.Models;
using ModelContextProtocol.Server;

namespace WELVORO.Api.Mcp;

/// <summary>
/// MCP tools for live trading sessions.
/// </summary>
[McpServerToolType]
public sealed partial class WelvoroLiveTradingMcpTools
{
    /// <summary>Starts live execution; on licensing failure mirrors HTTP 402 message semantics.</summary>
    [McpServerTool]
    public async Task<LiveSessionStartResponse> StartLiveSessionAsync(
        LiveSessionStartRequest request)
    {
        // Only licensing failures are rewrapped. Those are InvalidOperationException or
        // HttpRequestException whose message contains "License" in any case. Every other error
        // propagates unchanged.
        try
        {
            return await _facade.StartLiveSessionAsync(request).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is InvalidOperationException or HttpRequestException) &&
                                   ex.Message.Contains("License", StringComparison.OrdinalIgnoreCase))
        {
            // The original exception is kept as InnerException, so its licensing detail is not
            // lost.
            throw new InvalidOperationException(
                "Session not started (same rule as HTTP 402 in REST API).",
                ex);
        }
    }
}
