/*
 * Immutable records carrying parsed inbound text messages and button callbacks, with every id held
 * as a string.
 */
namespace WELVORO.Api.Services.Notifications;

public sealed record TelegramInboundMessage(
    string UpdateId,
    string? SenderId,
    string ChatId,
    string Text,
    string MessageId);

public sealed record TelegramInboundCallback(
    string UpdateId,
    string CallbackQueryId,
    string? SenderId,
    string ChatId,
    string MessageId);
