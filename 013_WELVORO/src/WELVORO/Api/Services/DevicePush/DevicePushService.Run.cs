using System.Globalization;
using System.Text.Json;
using WELVORO.Api.Security.DeviceAccess;

namespace WELVORO.Api.Services.DevicePush;

/// <summary>
/// The service's state, the start and stop that follow the realtime broadcasts, and the sends to
/// the paired devices' registrations.
/// </summary>
public sealed partial class DevicePushService
{
    public DevicePushService(WebSocketHandler socket, DevicePushStore store, PairedDeviceRegistry devices,
        IEnumerable<IDevicePushSender> senders, ILogger<DevicePushService> log, Func<DateTimeOffset>? now = null,
        Func<TimeSpan, Task>? delay = null, Func<string, CancellationToken, Task<JsonElement?>>? inspectAlert = null)
    {
        _socket = socket;
        _store = store;
        _devices = devices;
        _senders = senders.ToList();
        _log = log;
        _now = now ?? (static () => DateTimeOffset.UtcNow);
        _delay = delay ?? (static wait => Task.Delay(wait));
        _inspectAlert = inspectAlert ?? (static (_, _) => Task.FromResult<JsonElement?>(null));
    }

    /// <summary>A sender is configured when at least one is registered.</summary>
    public bool AnyConfigured => _senders.Count > 0;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = new CancellationTokenSource();
        _socket.Broadcasting += OnBroadcast;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _socket.Broadcasting -= OnBroadcast;
        _cts?.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The broadcast's kind is its "type" field; messages without one are not wire events. A
    /// failing push (the wire kinds are entries of the message table) is logged and never stops
    /// the broadcast to the terminals.
    /// </summary>
    private void OnBroadcast(byte[] payload)
    {
        try
        {
            string kind;
            using (var doc = JsonDocument.Parse(payload))
                kind = ReadText(doc.RootElement, "type");
            if (kind.Length > 0) HandleMessage(kind, payload);
        }
        catch (Exception ex) when (ex is JsonException or NullReferenceException or InvalidOperationException)
        {
            _log?.LogDebug(ex, "Mobile push skipped a broadcast");
        }
    }

    /// <summary>Sends the notice to every registration with a token that takes its kind, on a paired device.</summary>
    public async Task<int> SendAsync(DevicePushNotice notice)
    {
        if (!AnyConfigured) return 0;
        var paired = _devices.List().Select(device => device.Id).ToHashSet(StringComparer.Ordinal);
        var sent = 0;
        foreach (var registration in _store.List().Where(r => Supports(r, notice.Kind) && !string.IsNullOrWhiteSpace(r.Token) && paired.Contains(r.DeviceId)))
        {
            var target = new DeviceRegistration(registration.Token!, TopicFor(registration.DeviceId), registration.Environment);
            foreach (var sender in _senders)
            {
                try
                {
                    var result = await sender.SendAsync(target, notice).ConfigureAwait(false);
                    if (result.Gone) _store.RemoveToken(registration.Token!);
                    if (result.Delivered) sent++;
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or InvalidOperationException)
                {
                    _log?.LogWarning(ex, "Mobile push to {DeviceId} failed", registration.DeviceId);
                }
            }
        }
        return sent;
    }

    /// <summary>
    /// Records the session's new state and sends it after a short pause, so bursts of updates go out
    /// as one; a null state ends the symbol's activity at once.
    /// </summary>
    private Task LiveActivityUpdate(string sessionId, LiveActivityState? state, string type)
    {
        if (state is null)
        {
            LiveActivityEntry[] ended;
            lock (_liveActivities)
            {
                ended = _liveActivities.Values.ToArray();
                _liveActivities.Clear();
            }
            var last = ended.Select(entry => entry.LastSent ?? entry.Activity).LastOrDefault(activity => activity is not null);
            return last is null ? Task.CompletedTask : SendLiveActivityAsync(sessionId, last with { Ended = true, Status = type }, true, CancellationToken.None);
        }
        var symbol = sessionId;
        LiveActivityEntry entry;
        lock (_liveActivities)
        {
            if (!_liveActivities.TryGetValue(symbol, out entry!))
                _liveActivities[symbol] = entry = new LiveActivityEntry();
            entry.Activity = state;
            if (entry.Dirty) return Task.CompletedTask;
            entry.Dirty = true;
        }
        var wait = TimeSpan.FromSeconds(2) - (_now() - entry.SentAt);
        return FlushLiveActivityAsync(symbol, entry, wait < TimeSpan.Zero ? TimeSpan.Zero : wait);
    }

    /// <summary>Sends the state to every live-activity token of the paired devices through the APNs senders.</summary>
    private async Task SendLiveActivityAsync(string activityId, LiveActivityState activity, bool isEnd, CancellationToken cancelToken)
    {
        foreach (var device in _devices.List())
        foreach (var registration in _store.GetLiveActivityTokensForDevice(device.Id).Where(r => r.ActivityId == activityId))
        foreach (var sender in _senders.OfType<ApnsPushSender>())
        {
            try
            {
                await SendLiveActivityToAsync(sender, registration, activity, isEnd, cancelToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or InvalidOperationException)
            {
                _log?.LogWarning(ex, "Live activity push to {DeviceId} failed", device.Id);
            }
        }
    }

    /// <summary>The app topic of a device is the bundle its live-activity tokens were registered with.</summary>
    private string TopicFor(string deviceId) =>
        _store.GetLiveActivityTokensForDevice(deviceId).Select(r => r.BundleId).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id)) ?? string.Empty;

    /// <summary>A registration without a kind list takes every kind.</summary>
    private static bool Supports(DevicePushRegistration registration, string kind) =>
        registration.Kinds is null || registration.Kinds.Count == 0 || registration.Kinds.Contains(kind, StringComparer.OrdinalIgnoreCase);

    private static string ReadText(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? string.Empty
            : value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out property) && property.ValueKind == JsonValueKind.Number
                ? property.GetRawText()
                : string.Empty;

    private static decimal? Nullable(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number
            ? property.GetDecimal()
            : null;

    private static IEnumerable<JsonElement> SessionTrades(JsonElement session, string name) =>
        session.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToList()
            : [];

    private static IReadOnlyList<string> Channels(JsonElement value) =>
        value.TryGetProperty("channels", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToList()
            : [];

    private static string Fallback(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>Money text with the given digits; signed puts a plus before gains.</summary>
    private static string Money(decimal amount, int digits, bool signed) =>
        (signed && amount > 0 ? "+" : string.Empty) + amount.ToString("N" + Math.Max(0, digits), CultureInfo.InvariantCulture);
}
