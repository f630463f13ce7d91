using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using WELVORO.Api.Mcp;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.McpWorkers;

public sealed class McpFacadeTests
{
    [Fact]
    public async Task The_live_session_tool_is_registered_and_its_start_stops_at_the_live_services_table()
    {
        await using var api = await ApiHost.StartAsync();
        Assert.Contains("start_live_session", api.App.Services.GetRequiredService<McpToolCatalog>().GetTools().Select(tool => tool.Name));

        // The in-process facade is built over LiveTradingService, whose type initializer reads the
        // hidden table Localization.Messages: through the MCP server the call comes back as the
        // tool's error result.
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(api.BaseUrl, "/mcp"),
            TransportMode = HttpTransportMode.StreamableHttp
        }));
        var result = await client.CallToolAsync("start_live_session", new Dictionary<string, object?> { ["request"] = new Dictionary<string, object?>() });
        Assert.True(result.IsError);
    }
}
