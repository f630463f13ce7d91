/*
 * Immutable record holding one reply action's ids, browser, value, label, arguments and IsLong
 * flag.
 */
namespace WELVORO.Api.Services.Notifications;

public sealed record NotificationReplyAction(
    string ReplyId,
    string RequestId,
    string Browser,
    string Value,
    string ActionId,
    string Label,
    IReadOnlyDictionary<string, object> Arguments,
    bool IsLong);
