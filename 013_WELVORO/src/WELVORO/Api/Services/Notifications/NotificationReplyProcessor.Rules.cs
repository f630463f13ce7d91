using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Notifications;

/// <summary>The reply processor's rules: who may answer, what the settings allow and the reply texts.</summary>
public sealed partial class NotificationReplyProcessor
{
    /// <summary>Raised with the alert id whenever a press changes an alert's buttons.</summary>
    public event Action<string>? ButtonsChanged;

    /// <summary>The sender of a chat reply: the provider, the user and the chat or channel it came from.</summary>
    private readonly record struct CacheKey(string Provider, string UserId, string DestinationId);

    /// <summary>A user is listed only when named in the list; an empty list lists no one.</summary>
    private static bool Listed(string? userId, IReadOnlyCollection<string> allowed) =>
        !string.IsNullOrWhiteSpace(userId) && allowed.Contains(userId.Trim(), StringComparer.Ordinal);

    private static bool Allowed(string? destinationId, IReadOnlyCollection<string> allowed) =>
        !string.IsNullOrWhiteSpace(destinationId) && allowed.Contains(destinationId.Trim(), StringComparer.Ordinal);

    /// <summary>
    /// Null when the settings let the claim act; otherwise why not. Reply actions must be on, and
    /// an action on a live account also needs live account actions on.
    /// </summary>
    private static string? Reply(NotificationSettingsDto settings, ClaimedNotificationAction claimed, string channel, string? account)
    {
        if (!settings.AllowReplyActions)
            return "Reply actions are turned off in the notification settings. No action was taken.";
        if (account is not null && !settings.AllowLiveAccountActions)
            return "Live account actions are turned off in the notification settings. No action was taken.";
        return null;
    }

    /// <summary>The account the claim acts on: the caller's key, else the button's, in normalized form when it has one.</summary>
    private static string? TargetAccount(ClaimedNotificationAction claimed, string? account)
    {
        var key = string.IsNullOrWhiteSpace(account) ? claimed.TargetAccountKey : account;
        return string.IsNullOrWhiteSpace(key) ? null : LiveAccountKey.Normalize(key) ?? key.Trim();
    }

    /// <summary>The button's parameters with the caller's laid over them; null when neither has any.</summary>
    private static IReadOnlyDictionary<string, object?>? Merge(IReadOnlyDictionary<string, object?>? stored, IReadOnlyDictionary<string, object?>? given)
    {
        if (stored is null && given is null) return null;
        var merged = new Dictionary<string, object?>(stored ?? new Dictionary<string, object?>(), StringComparer.Ordinal);
        foreach (var (key, value) in given ?? new Dictionary<string, object?>())
            merged[key] = value;
        return merged;
    }

    private static string AlreadyUsedReply(ClaimedNotificationAction claimed) =>
        string.IsNullOrWhiteSpace(claimed.ClaimedWord)
            ? "This alert was already answered. No action was taken."
            : $"This alert was already answered with {claimed.ClaimedWord}. No action was taken.";
}
