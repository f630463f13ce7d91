using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The reply codes issued with delivered notifications: each action of an envelope gets an exact
/// code that stays valid until the settings' action-code lifetime ends.
/// </summary>
public sealed class NotificationActionStore(Func<DateTime>? clock = null)
{
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private readonly ConcurrentDictionary<string, (string NotificationId, NotificationReplyAction Action, DateTime ExpiresAtUtc)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<DateTime> _utcNow = clock ?? (static () => DateTime.UtcNow);

    /// <summary>
    /// Issues one code per reply action of the envelope; null when the envelope has none or the
    /// settings allow no reply actions. Expired codes are dropped on the way.
    /// </summary>
    public PreparedNotificationActions? Prepare(NotificationEnvelope envelope, int ttlSeconds, bool allowReplyActions)
    {
        var now = _utcNow();
        foreach (var (code, entry) in _codes)
            if (entry.ExpiresAtUtc <= now) _codes.TryRemove(code, out _);
        if (!allowReplyActions || envelope.ReplyActions is not { Count: > 0 } actions)
            return null;
        var expires = now.AddSeconds(Math.Max(1, ttlSeconds));
        var codes = new List<PreparedReplyCode>();
        foreach (var action in actions)
        {
            string code;
            do code = NewCode();
            while (!_codes.TryAdd(code, (envelope.Id, action, expires)));
            codes.Add(new PreparedReplyCode(code, action.Label));
        }
        return new PreparedNotificationActions(codes, expires);
    }

    /// <summary>One recorded press of an alert's reply: where it came from, the word, why, and the account.</summary>
    public sealed record PressRecord(DateTime PressedAtUtc, string Provider, string? Word, string Source, string Reason, string? Account);

    private readonly ConcurrentDictionary<string, List<PressRecord>> _presses = new(StringComparer.Ordinal);

    /// <summary>Records a press of the alert's reply.</summary>
    public Task LogPressAsync(string alertId, string provider, string? word, string source, string reason,
        CancellationToken cancellationToken, string? account = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var presses = _presses.GetOrAdd(alertId, _ => []);
        lock (presses)
            presses.Add(new PressRecord(_utcNow(), provider, word, source, reason, account));
        return Task.CompletedTask;
    }

    /// <summary>The presses recorded for the alert, oldest first.</summary>
    public IReadOnlyList<PressRecord> Presses(string alertId)
    {
        if (!_presses.TryGetValue(alertId, out var presses)) return [];
        lock (presses) return presses.ToList();
    }

    /// <summary>
    /// Claims the late entry of the first alert that has reply actions: still-open codes mean the
    /// buttons must be pressed instead, a recorded press means it was used, and otherwise the
    /// alert's first action is claimed once, with a press recorded for the provider.
    /// </summary>
    public async Task<ClaimedNotificationAction> AuthorizeAndClaimLateEntryAsync(IReadOnlyList<string> notificationIds, string provider, CancellationToken cancellationToken)
    {
        var now = _utcNow();
        foreach (var id in notificationIds)
        {
            var issued = _codes.Where(pair => pair.Value.NotificationId == id).ToList();
            if (issued.Count == 0) continue;
            if (issued.Any(pair => pair.Value.ExpiresAtUtc > now))
                return ClaimedNotificationAction.Missing() with { Kind = NotificationClaimKind.StillActive, AlertId = id };
            var (code, (_, action, _)) = issued[0];
            var used = Presses(id);
            if (used.Count > 0)
                return ClaimedNotificationAction.Missing() with { Kind = NotificationClaimKind.AlreadyUsed, AlertId = id, ClaimedWord = used[^1].Word };
            await LogPressAsync(id, provider, action.Value, "late-entry", "claimed", cancellationToken).ConfigureAwait(false);
            var parameters = action.Arguments.ToDictionary(pair => pair.Key, pair => (object?)pair.Value, StringComparer.Ordinal);
            return new ClaimedNotificationAction(NotificationClaimKind.Action, "The late entry was claimed.", code, action.Label, "lateEntry",
                provider, null, parameters, parameters.Count > 0, action.Value, null, true)
            {
                AlertId = id,
                ActionId = action.ActionId,
                ActionWord = action.Value
            };
        }
        return ClaimedNotificationAction.Missing();
    }

    private static string NewCode() => RandomNumberGenerator.GetString(CodeAlphabet, 6);
}
