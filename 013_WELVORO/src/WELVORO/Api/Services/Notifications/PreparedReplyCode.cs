namespace WELVORO.Api.Services.Notifications;

/// <summary>A reply code offered with a notification: the exact code to send back and its label.</summary>
public sealed record PreparedReplyCode(string ExactCode, string Label);

/// <summary>The reply codes prepared for one notification and when they stop being accepted.</summary>
public sealed record PreparedNotificationActions(IReadOnlyList<PreparedReplyCode> Codes, DateTime ExpiresAtUtc);
