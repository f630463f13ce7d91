using ModelContextProtocol;
using ModelContextProtocol.Client;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.McpWorkers;

public sealed class StdioToolsListTests
{
    [Fact]
    public async Task The_stdio_proxy_connects_to_the_api_and_hands_tools_list_to_it()
    {
        await using var api = await ApiHost.StartAsync();
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = [Path.Combine(AppContext.BaseDirectory, "WELVORO.Mcp.Stdio.dll"), "--server-url", api.BaseUrl.GetLeftPart(UriPartial.Authority)],
            Name = "WELVORO.Mcp.Stdio"
        });
        await using var client = await McpClient.CreateAsync(transport);
        Assert.Equal("SynoVik (stdio)", client.ServerInfo.Name);

        // The API lists its tools from the REST catalogue, whose schema ids read the hidden
        // Localization.Messages table (RestApiCatalogueService.RegisterSchema): the API's failure
        // comes back through the proxy.
        var error = await Assert.ThrowsAsync<McpProtocolException>(async () => await client.ListToolsAsync());
        Assert.Contains("Request failed (remote)", error.Message);
    }
}
