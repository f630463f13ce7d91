using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using WELVORO.Api.Mcp;
using WELVORO.Api.Models;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.McpWorkers;

public sealed class McpFacadeTests
{
    [Fact]
    public async Task The_live_session_tool_is_registered_and_hands_its_start_to_live_trading_in_process()
    {
        await using var api = await ApiHost.StartAsync();
        Assert.Contains("start_live_session", api.App.Services.GetRequiredService<McpToolCatalog>().GetTools().Select(tool => tool.Name));

        // The facade is the in-process one: a request with neither strategy nor session kind is
        // refused by the live trading service's own checks.
        var facade = api.App.Services.GetRequiredService<IWelvoroMcpFacade>();
        Assert.IsType<InProcessWelvoroMcpFacade>(facade);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => facade.StartLiveSessionAsync(new LiveSessionStartRequest()));
        Assert.Contains("strategy", refused.Message);

        // Through the MCP server the same call comes back as the tool's error result.
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(api.BaseUrl, "/mcp"),
            TransportMode = HttpTransportMode.StreamableHttp
        }));
        var result = await client.CallToolAsync("start_live_session", new Dictionary<string, object?> { ["request"] = new Dictionary<string, object?>() });
        Assert.True(result.IsError);
    }
}
