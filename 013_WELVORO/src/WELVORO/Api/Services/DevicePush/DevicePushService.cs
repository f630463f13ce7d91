/*
 * Turns server event messages into native mobile push notices and live activity updates.
 * HandleMessage parses each message once, passes the root element to ProcessAsync for live
 * activity work, and builds a notice through NoticeFor, which sends order events through Prepare.
 * Prepare drops repeat order events using a bounded set of seen keys, guarded by a lock on _seen.
 * Live activity state is kept per symbol in _liveActivities under its own lock;
 * FlushLiveActivityAsync waits, then sends only the newest pending state. Readiness reports how
 * many stored registrations can receive a given kind, or why none can.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Security.DeviceAccess;

using Messages = Localization.Messages;

namespace WELVORO.Api.Services.DevicePush;

/// <summary>
/// Sends native mobile notifications from server-side product events.
/// </summary>
public sealed partial class DevicePushService : IHostedService
{
    public const string MobileChannel = "mobile";

    private readonly WebSocketHandler _socket;
    private readonly DevicePushStore _store;
    private readonly PairedDeviceRegistry _devices;
    private readonly IReadOnlyList<IDevicePushSender> _senders;
    private readonly ILogger<DevicePushService> _log;
    /// <summary>
    /// Time and waiting are read only through these delegates: SendLiveActivityToAsync asks _now
    /// for the dismissal time and FlushLiveActivityAsync waits through _delay.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<TimeSpan, Task> _delay;
    private readonly Func<string, CancellationToken, Task<JsonElement?>> _inspectAlert;
    /// <summary>
    /// Together with _seenOrder this forms a bounded dedupe set: the queue keeps insertion order so
    /// the oldest key can be dropped. Both are changed only while holding the lock on _seen.
    /// </summary>
    private readonly HashSet<string> _seen = [];
    private readonly Queue<string> _seenOrder = [];
    /// <summary>
    /// Keyed by symbol and guarded by locking the dictionary itself; FlushLiveActivityAsync
    /// compares entries by reference to detect replacement.
    /// </summary>
    private readonly Dictionary<string, LiveActivityEntry> _liveActivities = new();
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Per-symbol live activity state. Activity is the newest unsent state, LastSent the last state
    /// handed to a send, SentAt when that hand-off happened.
    /// </summary>
    private sealed class LiveActivityEntry
    {
        public DateTimeOffset SentAt;
        public LiveActivityState? Activity;
        public LiveActivityState? LastSent;
        /// <summary>
        /// Cleared by FlushLiveActivityAsync when it runs for the entry that is still current.
        /// </summary>
        public bool Dirty;
    }

    #region Wire events

    /// <summary>
    /// Returns at once when no sender is configured. Both ProcessAsync and NoticeFor run inside the
    /// try, so a malformed payload produces neither a live activity update nor a notice.
    /// </summary>
    internal void HandleMessage(string kind, byte[] value)
    {
        if (!AnyConfigured) return;
        DevicePushNotice? notice;
        try
        {
            using var doc = JsonDocument.Parse(value);
            _ = ProcessAsync(kind, doc.RootElement);
            notice = NoticeFor(kind, doc.RootElement);
        }
        catch (JsonException ex)
        {
            _log?.LogDebug(ex, "Ignored malformed mobile push source event: {kind}", kind);
            return;
        }
        if (notice is not null)
        {
            // The send is started on the thread pool and not awaited, so the caller returns
            // without waiting for delivery.
            _ = Task.Run(() => SendAsync(notice));
        }
    }

    /// <summary>
    /// Only two kinds pass, and only when a non-empty sessionId already has a live activity in the
    /// store. For the first kind a fresh state is built; for the second only two event types pass,
    /// with a null state.
    /// </summary>
    internal Task ProcessAsync(string kind, JsonElement value)
    {
        if (kind != Messages.BDb() && kind != Messages.BDc())
            return Task.CompletedTask;
        var sessionId = ReadText(value, "sessionId");
        if (sessionId.Length == 0 || !_store.HasLiveActivity(sessionId))
            return Task.CompletedTask;
        var type = ReadText(value, "type");
        if (kind == Messages.BDc() && type != Messages.ajT() && type != Messages.Hf())
            return Task.CompletedTask;
        return LiveActivityUpdate(sessionId,
            kind == Messages.BDb() ? LiveActivityStateFor(value) : null, type);
    }

    /// <summary>
    /// Reads fields from a nested "signal" object when present, else from the session itself, and
    /// returns null without a symbol. Example: two open trades for the symbol with unrealizedPnL
    /// 12.5 and -20 give profit -7.5, so loss is true and mode is -7.5 formatted to two places.
    /// </summary>
    public static LiveActivityState? LiveActivityStateFor(JsonElement session)
    {
        var signal = session.TryGetProperty("signal", out var inner) &&
                     inner.ValueKind == JsonValueKind.Object ? inner : session;
        var symbol = ReadText(signal, "symbol");
        if (symbol.Length == 0) return null;

        var open = SessionTrades(session, "trades").Where(t =>
            string.Equals(ReadText(t, "symbol"), symbol, StringComparison.OrdinalIgnoreCase)).ToList();
        var closedPositions = SessionTrades(session, "closedPositions").Count(t =>
            string.Equals(ReadText(t, "symbol"), symbol, StringComparison.OrdinalIgnoreCase));
        var profit = open.Sum(t => Nullable(t, "unrealizedPnL") ?? 0m);
        // A missing priceDigits gives 2; a fractional value is truncated by the cast, so 3.9
        // becomes 3.
        var digits = (int)(Nullable(signal, "priceDigits") ?? 2m);
        var realized = Nullable(signal, Messages.bhF()) ?? Nullable(signal, Messages.bhf());

        var detail = new List<string>();
        if (open.Count > 0)
            detail.Add($"{open.Count}{Messages.bhG()}{(open.Count == 1 ? "" : "s")}");
        if (closedPositions > 0)
            detail.Add($"{closedPositions}{Messages.bhg()}{(closedPositions == 1 ? "" : "s")}");

        var status = ReadText(signal, "type");
        var mode = open.Count == 0 ? Messages.bhH() : Money(profit, 2, true);
        var loss = profit < 0;
        var message = detail.Count == 0 ? Messages.bhh() : string.Join(" / ", detail);
        var profitText = realized is { } amount ? Money(amount, digits, false) : Messages.bhH();
        // Two status values share one display text; any other status is shown as read.
        var idle = status == Messages.BdU() || status == Messages.Bdt();

        return new LiveActivityState(mode, loss, message, profitText,
            idle ? Messages.ix() : status);
    }

    /// <summary>
    /// Handles four event kinds and returns null for any other. For the first kind nothing is sent
    /// unless the channel list contains a required value.
    /// </summary>
    private DevicePushNotice? NoticeFor(string kind, JsonElement value)
    {
        if (kind == Messages.Bup())
        {
            if (!Channels(value).Contains(Messages.bFE())) return null;
            var message = ReadText(value, "message").Trim();
            var place = string.Join(" / ", new[] { ReadText(value, "symbol"), ReadText(value, "timeframe") }
                .Where(text => !string.IsNullOrWhiteSpace(text)));
            // The place is appended only when it is non-empty and not already in the message.
            // Example: message "Volume spike", symbol "BTC" and empty timeframe give place "BTC",
            // which is joined after the message.
            var body = place.Length <= 0 || message.Contains(place, StringComparison.Ordinal)
                ? message
                : string.Join(Messages.BKs(), new[] { message, place }
                    .Where(text => !string.IsNullOrWhiteSpace(text)));
            var marketId = value.TryGetProperty(Messages.bHO(), out var market) &&
                           market.ValueKind == JsonValueKind.Object
                ? ReadText(market, Messages.iX())
                : "";
            return new DevicePushNotice(
                "noticies", Fallback(ReadText(value, Messages.bAo()), "Unusual noticies"), body, null)
            {
                Open = new DevicePushOpen
                {
                    Type = "noticies",
                    AlertId = marketId.Length > 0 ? Messages.bFg() + marketId : null,
                    Symbol = ReadText(value, "symbol"),
                    Timeframe = ReadText(value, "timeframe"),
                    Market = ReadText(value, "alertName")
                }
            };
        }

        if (kind == Messages.BuQ())
        {
            return new DevicePushNotice(
                "noticies", Messages.bHX(), Fallback(ReadText(value, "message"), Messages.bHx()), null)
            {
                Open = new DevicePushOpen { Type = Messages.bCO() }
            };
        }

        if (kind == Messages.BDB())
        {
            // Prepare decides whether the order event is sent; the with expression adds
            // open-target data to its result.
            return Prepare(value) is { } prepared
                ? prepared with
                {
                    Open = new DevicePushOpen
                    {
                        Type = Messages.aAn(),
                        SessionId = ReadText(value, "sessionId"),
                        Symbol = ReadText(value, "symbol")
                    }
                }
                : null;
        }

        if (kind != Messages.BDc()) return null;
        var type = ReadText(value, "type");
        if (type != Messages.Hf())
        {
            if (type != Messages.ajT()) return null;
            // This uses LiveSessionKinds.IsManual, not the private IsManual below.
            if (LiveSessionKinds.IsManual(ReadText(value, Messages.aBs()))) return null;
        }
        var symbol = Fallback(ReadText(value, "symbol"), Messages.bHY());
        // The suffix is added only when the property is the JSON value false; a missing or true
        // value adds nothing.
        var suffix = value.TryGetProperty(Messages.qW(), out var flag) &&
                     flag.ValueKind == JsonValueKind.False
            ? Messages.bHy()
            : "";
        var open = new DevicePushOpen { Type = "signal", SessionId = ReadText(value, "sessionId") };
        return type == Messages.Hf()
            ? new DevicePushNotice(Messages.bgu(), Messages.bhA() + symbol + suffix, Messages.bha(), null)
            {
                Open = open
            }
            : new DevicePushNotice(Messages.bgu(), Messages.bHZ() + symbol + suffix, Messages.bHz(), null)
            {
                Open = open
            };
    }

    private DevicePushNotice? Prepare(JsonElement value)
    {
        var type = ReadText(value, "type").ToLowerInvariant();
        // Lowercasing first makes the type match ignore case.
        if (type != "order-filled" && type != "closed-position-updated")
            return null;
        // Session id, two further fields and the type form the dedupe key, so the same fill
        // reported twice yields one notice.
        var dedupe = $"{ReadText(value, "sessionId")}{Messages.Dx()}{ReadText(value, Messages.aEV())}" +
                     $"{Messages.Dx()}{ReadText(value, Messages.bhB())}{Messages.Dx()}{type}";
        lock (_seen)
        {
            if (!_seen.Add(dedupe)) return null;
            _seenOrder.Enqueue(dedupe);
            // Once a 501st distinct key is added the oldest is evicted, so an event older than the
            // last 500 could be sent again.
            if (_seenOrder.Count > 500)
                _seen.Remove(_seenOrder.Dequeue());
        }
        var action = ReadText(value, "action").ToUpperInvariant();
        var quantity = value.TryGetProperty("quantity", out var amount) &&
                       amount.ValueKind == JsonValueKind.Number
            ? amount.GetDecimal().ToString("0.######", CultureInfo.InvariantCulture)
            : "";
        // Blank parts are skipped, so action "buy", no quantity and symbol "AAPL" give "BUY AAPL".
        var summary = string.Join(' ', new[] { action, quantity, ReadText(value, "symbol") }
            .Where(text => !string.IsNullOrWhiteSpace(text)));
        if (type == "order-filled")
        {
            var price = value.TryGetProperty(Messages.bhC(), out var filled) &&
                        filled.ValueKind == JsonValueKind.Number
                ? Messages.bex() + filled.GetDecimal().ToString(Messages.bhc(), CultureInfo.InvariantCulture)
                : "";
            return new DevicePushNotice(Messages.bgU(), Messages.bhD() + summary, price, null);
        }
        return new DevicePushNotice(Messages.bgU(), Messages.bhd() + summary,
            Fallback(ReadText(value, Messages.ir()), Messages.bhE()), null);
    }

    private static bool IsManual(string value)
    {
        // After trimming, removing two substrings and lowercasing, exact matches win first, then
        // the two exclusion checks return false before the final contains test is reached.
        var normalized = value.Trim().Replace(Messages.BL(), "").Replace(Messages.BI(), "")
            .ToLowerInvariant();
        if (normalized == Messages.aRC() || normalized == Messages.bhI()) return true;
        if (normalized.Contains(Messages.bgU()) || normalized.Contains(Messages.BRb())) return false;
        return normalized.Contains(Messages.bhi()) && !normalized.Contains(Messages.bhJ());
    }

    #endregion

    /// <summary>
    /// A registration counts as ready when it supports the kind, has a non-blank token and belongs
    /// to a paired device. With none ready, the reason is chosen in order: no sender, no
    /// registrations, no tokens, then a kind-specific message.
    /// </summary>
    public DevicePushReadiness Readiness(string kind)
    {
        var pairedDeviceIds = _devices.List()
            .Select(device => device.Id)
            .ToHashSet(StringComparer.Ordinal);
        var registrations = _store.List()
            .Where(registration => Supports(registration, kind))
            .ToList();
        var withToken = registrations
            .Where(registration => !string.IsNullOrWhiteSpace(registration.Token))
            .ToList();
        var ready = withToken.Count(registration => pairedDeviceIds.Contains(registration.DeviceId));
        if (ready > 0) return new DevicePushReadiness(ready, null);
        if (!AnyConfigured) return new DevicePushReadiness(0, Messages.bhj());
        if (registrations.Count == 0) return new DevicePushReadiness(0, Messages.bhK());
        if (withToken.Count == 0) return new DevicePushReadiness(0, Messages.bhk());
        return new DevicePushReadiness(0, kind == "noticies" ? Messages.bhl() : Messages.bhL());
    }

    private async Task<bool> SendLiveActivityToAsync(
        ApnsPushSender sender,
        LiveActivityRegistration registration,
        LiveActivityState activity,
        bool isEnd,
        CancellationToken cancelToken)
    {
        var now = _now();
        // An ending state is marked ended and given a dismissal time 15 minutes on, so an end sent
        // at 12:00 is dismissed at 12:15.
        var state = isEnd ? activity with { Ended = true, DismissalEpochSeconds = now.AddMinutes(15).ToUnixTimeSeconds() } : activity;
        var result = await sender.SendLiveActivityAsync(new DeviceRegistration(registration.Token, registration.BundleId, null), registration.Token, state)
            .ConfigureAwait(false);
        // The token is dropped when the service reports it gone, or once an end has been delivered
        // and no further updates are needed.
        if (result.Gone || (isEnd && result.Delivered))
        {
            _store.RemoveLiveActivityToken(registration.Token);
        }
        return result.Delivered;
    }

    private async Task FlushLiveActivityAsync(string symbol, LiveActivityEntry entry, TimeSpan delay)
    {
        // Updates arriving during the wait only replace entry.Activity, so a burst collapses into
        // one send of the newest state.
        await _delay(delay).ConfigureAwait(false);
        LiveActivityState? activity;
        lock (_liveActivities)
        {
            // A removed or replaced entry makes this flush stale, so it sends nothing.
            if (!_liveActivities.TryGetValue(symbol, out var current) || current != entry)
                return;
            entry.Dirty = false;
            activity = entry.Activity;
            if (activity is null) return;
            entry.Activity = null;
            entry.LastSent = activity;
            entry.SentAt = _now();
        }
        // The send happens outside the lock, so new updates can be recorded while it is in flight.
        await SendLiveActivityAsync(symbol, activity, false, CancellationToken.None)
            .ConfigureAwait(false);
    }
}
