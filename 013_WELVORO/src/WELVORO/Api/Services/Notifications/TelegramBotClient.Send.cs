using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The sending half of the Telegram client: the Bot API's sendMessage, at the address the named
/// HTTP client is given (Notifications:TelegramApiUrl), else Telegram's own.
/// </summary>
public sealed partial class TelegramBotClient
{
    public const string DefaultApiBaseUrl = "https://api.telegram.org";
    /// <summary>Telegram's limit on one message's text.</summary>
    public const int MaxMessageLength = 4096;

    public TelegramBotClient(IHttpClientFactory httpClientFactory, NotificationRuntimeStatus runtimeStatus)
    {
        this.httpClientFactory = httpClientFactory;
        this.runtimeStatus = runtimeStatus;
    }

    /// <summary>Sends the text with one keyboard button per reply code; returns the message id Telegram gave.</summary>
    public async Task<string?> SendMessageAsync(string botToken, string chatId, string text, IReadOnlyList<PreparedReplyCode> replyCodes, CancellationToken cancellationToken)
    {
        var client = httpClientFactory.CreateClient(HttpClientName);
        var baseUrl = client.BaseAddress?.ToString().TrimEnd('/') ?? DefaultApiBaseUrl;
        var body = new JsonObject { ["chat_id"] = chatId, ["text"] = text };
        if (replyCodes.Count > 0)
            body["reply_markup"] = JsonNode.Parse(BuildKeyboardJson(replyCodes));
        using var response = await client.PostAsJsonAsync($"{baseUrl}/bot{botToken}/sendMessage", body, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        return document.RootElement.TryGetProperty("result", out var result) && result.TryGetProperty("message_id", out var id)
            ? id.GetRawText()
            : null;
    }
}
