/*
 * Tests that starting the API publishes a connection file in the folder named by an environment
 * variable and that the stdio proxy options read it back. It also checks that MCP is served at the
 * path the status endpoint reports and that stopping removes the file.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ModelContextProtocol.Client;
using WELVORO.Core.Security;
using Xunit;

namespace WELVORO.Tests.Api;

/// <summary>
/// Runs in the process-environment collection because it changes a process-wide environment
/// variable.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class ApiStartTests
{
    [Fact]
    public async Task Start_publishes_the_companion_file_and_serves_mcp_at_the_status_path()
    {
        var folder = Directory.CreateTempSubdirectory("api-companion-").FullName;
        // The previous value is kept so finally can restore it for other tests.
        var previous = Environment.GetEnvironmentVariable(LocalApiConnectionFile.EnvironmentVariableName);
        Environment.SetEnvironmentVariable(LocalApiConnectionFile.EnvironmentVariableName, folder);
        try
        {
            File.WriteAllText(Path.Combine(folder, "companion-access.json"), "{\"companion_profile\":true}");
            await using (var api = await ApiHost.StartAsync())
            {
                // The proxy's --customer reads the file the API published for its own listener.
                var options = StdioHostOptions.Parse(["--customer"]);
                Assert.Equal(api.BaseUrl, options.ServerUrl);
                // The token read from the published file must pass bearer token validation.
                BearerTokenFile.Validate(options.Token!, "token");

                var status = await api.Http.GetFromJsonAsync<JsonElement>("/api/mcp/status");
                var httpPath = status.GetProperty("httpPath").GetString();
                Assert.Equal("/mcp", httpPath);

                // Connects a real MCP client over streamable HTTP at the reported path and checks
                // the server name.
                var transport = new HttpClientTransport(new HttpClientTransportOptions
                {
                    Endpoint = new Uri(api.BaseUrl, httpPath),
                    TransportMode = HttpTransportMode.StreamableHttp
                });
                await using var client = await McpClient.CreateAsync(transport);
                Assert.Equal("WELVORO MCP", client.ServerInfo.Name);
            }

            // Stopping withdraws the file this process published.
            Assert.False(File.Exists(Path.Combine(folder, LocalApiConnectionFile.FileName)));
        }
        finally
        {
            Environment.SetEnvironmentVariable(LocalApiConnectionFile.EnvironmentVariableName, previous);
            Directory.Delete(folder, recursive: true);
        }
    }
}
