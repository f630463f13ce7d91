using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The sending half of the Discord client: a channel message with its reply buttons, at the
/// address the named HTTP client is given (Notifications:DiscordApiUrl), else ApiBaseUrl.
/// </summary>
public sealed partial class DiscordBotClient
{
    /// <summary>Discord's limit on one message's content.</summary>
    public const int MaxMessageLength = 2000;

    public DiscordBotClient(IHttpClientFactory httpClientFactory, NotificationRuntimeStatus runtimeStatus)
    {
        this.httpClientFactory = httpClientFactory;
        this.runtimeStatus = runtimeStatus;
    }

    /// <summary>Posts the content to the channel; returns the id Discord gave the message.</summary>
    public async Task<string?> SendMessageAsync(string botToken, string channelId, string content, IReadOnlyList<PreparedReplyCode> replyCodes, CancellationToken cancellationToken)
    {
        var client = httpClientFactory.CreateClient(HttpClientName);
        var baseUrl = client.BaseAddress?.ToString().TrimEnd('/') ?? ApiBaseUrl;
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/channels/{channelId}/messages")
        {
            Content = new StringContent(BuildEmbedPayload(content, false, replyCodes).ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bot", botToken);
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        return document.RootElement.TryGetProperty("id", out var id) ? id.GetString() : null;
    }
}
