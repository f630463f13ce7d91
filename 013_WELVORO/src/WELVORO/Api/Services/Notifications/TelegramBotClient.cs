/*
 * Builds a JSON inline-keyboard string from reply codes, and turns incoming JSON update elements
 * into inbound message and callback records. These helpers are static and do not use the instance
 * fields. The parsers return null instead of throwing when a required property is missing or has
 * the wrong type. The keyboard builder throws when encoded callback data is too long.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Validation;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class TelegramBotClient
{
    public const string HttpClientName = "notification-telegram";
    private readonly IHttpClientFactory httpClientFactory;
    private readonly NotificationRuntimeStatus runtimeStatus;

    /// <summary>
    /// Each reply code becomes its own row holding one button object, so buttons stack vertically.
    /// An empty list yields an object whose array is empty.
    /// </summary>
    internal static string BuildKeyboardJson(IReadOnlyList<PreparedReplyCode> replyCodes)
    {
        JsonArray rows = [];
        foreach (PreparedReplyCode replyCode in replyCodes)
        {
            string callbackData = CallbackDataEncoder.Encode(replyCode.ExactCode);
            // Any single oversized callback rejects the whole keyboard. The 64 limit counts UTF-8
            // bytes rather than characters, so a short value with multi-byte characters can still
            // fail.
            if (Encoding.UTF8.GetByteCount(callbackData) > 64)
            {
                throw new InvalidOperationException(Localization.Messages.bFY());
            }
            rows.Add(new JsonArray
            {
                new JsonObject
                {
                    // The label goes through FitLabel with a limit of 48. The third property takes
                    // one of two values, depending on whether the exact code ends with a fixed
                    // suffix compared ordinally.
                    [Localization.Messages.bFW()] = FitLabel(replyCode.Label, 48),
                    [Localization.Messages.bFy()] = callbackData,
                    [Localization.Messages.bai()] = replyCode.ExactCode.EndsWith(Localization.Messages.baJ(), StringComparison.Ordinal) ? Localization.Messages.bFZ() : Localization.Messages.aKu()
                }
            });
        }
        return new JsonObject { [Localization.Messages.bFz()] = rows }.ToJsonString();
    }
    private static TelegramInboundMessage? ParseInboundMessage(JsonElement message)
    {
        // Every condition must hold for a record to be built. The flag on the chat element must be
        // the JSON literal true, so false, null or a string all fail. The text must be a JSON
        // string, and both ids must fit in Int64.
        if (!message.TryGetProperty(Localization.Messages.bfA(), out JsonElement updateIdElement) || !updateIdElement.TryGetInt64(out long updateId) ||
            !message.TryGetProperty(Localization.Messages.bfa(), out JsonElement senderElement) || !TryReadId(senderElement, Localization.Messages.iX(), out string? senderId) ||
            !message.TryGetProperty(Localization.Messages.aFO(), out JsonElement chatElement) || !chatElement.TryGetProperty(Localization.Messages.bfB(), out JsonElement flagElement) ||
            flagElement.ValueKind != JsonValueKind.True ||
            !TryReadId(chatElement, Localization.Messages.iX(), out string? chatId) || !message.TryGetProperty(Localization.Messages.bFW(), out JsonElement textElement) ||
            textElement.ValueKind != JsonValueKind.String || !message.TryGetProperty(Localization.Messages.bfb(), out JsonElement messageElement) ||
            !messageElement.TryGetProperty(Localization.Messages.bfA(), out JsonElement messageIdElement) || !messageIdElement.TryGetInt64(out long messageId))
        {
            return null;
        }

        // Numeric ids are re-rendered with the invariant culture, so 12345 becomes "12345"
        // whatever the current culture is.
        return new TelegramInboundMessage(
            updateId.ToString(CultureInfo.InvariantCulture),
            senderId,
            chatId,
            textElement.GetString() ?? string.Empty,
            messageId.ToString(CultureInfo.InvariantCulture));
    }

    private static TelegramInboundCallback? ParseInboundCallback(JsonElement callback)
    {
        // Unlike the message parser, this reads the update id as a string rather than an Int64. It
        // checks the true flag on the sender element, not on a chat element.
        if (!TryReadString(callback, Localization.Messages.iX(), out string? updateId) ||
            !callback.TryGetProperty(Localization.Messages.aFO(), out JsonElement senderElement) ||
            !TryReadId(senderElement, Localization.Messages.iX(), out string? senderId) ||
            !senderElement.TryGetProperty(Localization.Messages.bfB(), out JsonElement flagElement) || flagElement.ValueKind != JsonValueKind.True ||
            !TryReadString(callback, Localization.Messages.BCJ(), out string? chatId) ||
            !callback.TryGetProperty(Localization.Messages.JP(), out JsonElement messageElement) ||
            !messageElement.TryGetProperty(Localization.Messages.bfa(), out JsonElement queryElement) || !TryReadId(queryElement, Localization.Messages.iX(), out string? callbackQueryId) ||
            !messageElement.TryGetProperty(Localization.Messages.bfA(), out JsonElement messageIdElement) || !messageIdElement.TryGetInt64(out long messageId))
        {
            return null;
        }

        return new TelegramInboundCallback(
            updateId,
            callbackQueryId,
            senderId,
            chatId,
            messageId.ToString(CultureInfo.InvariantCulture));
    }
}
