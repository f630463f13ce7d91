using System.Net.Http.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Mcp;

public sealed partial class HttpWelvoroMcpFacade
{
    /// <summary>The REST route that starts a live session, beside the session routes the live fleet maps.</summary>
    private const string LiveSessionsPath = "/api/live/sessions";

    private const string StartLiveSessionToolName = "start_live_session";

    /// <param name="http">A client whose base address is the WELVORO API.</param>
    public HttpWelvoroMcpFacade(HttpClient http) => _http = http;

    public async Task<LiveSessionStartResponse> StartLiveSessionAsync(LiveSessionStartRequest request)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, LiveSessionsPath)
        {
            Content = JsonContent.Create(request, options: WelvoroJsonSerializer.Options)
        };
        message.Headers.Add(McpMethodHeaderName, McpMethodTools);
        message.Headers.Add(McpToolNameHeaderName, StartLiveSessionToolName);
        using var response = await _http.SendAsync(message).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<LiveSessionStartResponse>(WelvoroJsonSerializer.Options).ConfigureAwait(false)
               ?? throw new InvalidOperationException("MCP request returned an empty body.");
    }
}
