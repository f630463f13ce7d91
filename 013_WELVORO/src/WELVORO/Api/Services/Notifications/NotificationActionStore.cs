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

    private static string NewCode() => RandomNumberGenerator.GetString(CodeAlphabet, 6);
}
