using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Services.DevicePush;

/// <summary>
/// Process-local registry of device push transports (<c>deviceId</c> → latest <see cref="DevicePushRegistration"/>).
/// When <see cref="DevicePushStore"/> is constructed with a non-empty persistence file path, the map is seeded
/// on startup and rewritten (best-effort) after each successful <see cref="Put"/> or <see cref="RemoveToken"/> so
/// registrations survive process restarts.
/// </summary>
public sealed partial class DevicePushStore
{
    private readonly string? _persistencePath;
    private readonly ILogger<DevicePushStore> _logger;

    // Guarded by _sync for Add/Remove; readers take a snapshot under _sync.
    private readonly Dictionary<string, DevicePushRegistration> _byDeviceId = new(StringComparer.Ordinal);

    private readonly string? _liveActivityPersistencePath;

    public DevicePushStore(ILogger<DevicePushStore> logger, string? persistencePath = null)
    {
        _logger = logger;
        // A blank or whitespace-only path turns persistence off; trimming keeps stray spaces in
        // configuration from breaking the file lookup.
        _persistencePath = string.IsNullOrWhiteSpace(persistencePath) ? null : persistencePath.Trim();

        // A missing file is a normal first start, so the registry stays empty and nothing is
        // logged.
        if (!string.IsNullOrEmpty(_persistencePath) && File.Exists(_persistencePath))
        {
            try
            {
                var json = File.ReadAllText(_persistencePath);
                var list = JsonSerializer.Deserialize<List<DevicePushRegistration>>(json, JsonWriteOptions);
                if (list is null)
                {
                    _logger.LogWarning(
                        "Device push persistence file at {Path} deserialized to null; starting with an empty registry.",
                        _persistencePath);
                    // A file holding the JSON literal null ends up here rather than in the catch,
                    // and the registry stays empty.
                    return;
                }

                var loaded = 0;
                var skipped = 0;
                foreach (var item in list)
                {
                    // A row without a deviceId has no key, so it is counted and dropped instead of
                    // failing the whole load.
                    if (string.IsNullOrWhiteSpace(item.DeviceId))
                    {
                        skipped++;
                        continue;
                    }

                    // The indexer overwrites, so a deviceId repeated in the file keeps its last
                    // row while both are counted. For example, two rows for "a" log loaded 2 but
                    // leave one entry.
                    _byDeviceId[item.DeviceId] = item;
                    loaded++;
                }

                if (skipped > 0)
                {
                    _logger.LogInformation(
                        "Device push persistence: loaded {Loaded} registration(s) from {Path}; skipped {Skipped} entr(y/ies) with missing deviceId.",
                        loaded,
                        _persistencePath,
                        skipped);
                }
                else
                {
                    _logger.LogInformation(
                        "Device push persistence: loaded {Loaded} registration(s) from {Path}.",
                        loaded,
                        _persistencePath);
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure leaves the registry empty, so a bad file never stops
                // construction.
                _logger.LogWarning(
                    ex,
                    "Device push persistence file at {Path} could not be parsed as JSON; starting with an empty registry.",
                    _persistencePath);
            }
        }
    }

    public void Put(DevicePushRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);

        lock (_sync)
        {
            // Same token string re-registered under another deviceId — drop the old row (reassigned physical device).
            foreach (var stale in _byDeviceId.Values.Where(r => TokenEquals(r.Token, registration.Token)).ToList())
                _byDeviceId.Remove(stale.DeviceId);

            // When the token is unchanged, the loop above also removed this device's own row, so
            // reinserting leaves exactly one row per token.
            _byDeviceId[registration.DeviceId] = registration;

            // Writing inside the lock serializes file writes and keeps the file in step with the
            // in-memory order.
            PersistBestEffort();
        }
    }

    /// <summary>Unregisters by transport token regardless of platform column (device switched APNs↔FCM).</summary>
    public void RemoveToken(string token)
    {
        List<string> keys;
        lock (_sync)
        {
            keys = _byDeviceId.Values.Where(r => TokenEquals(r.Token, token)).Select(r => r.DeviceId).ToList();
            // Nothing changed, so the file is not rewritten.
            if (keys.Count == 0)
                return;

            foreach (var k in keys)
                _byDeviceId.Remove(k);

            PersistBestEffort();
        }
    }

    // ------------------------------------------------------------------ Live Activity

    private readonly Dictionary<string, LiveActivityRegistration> _liveActivities = new(StringComparer.Ordinal);

    /// <summary>Upserts (or replaces) per-activity Live Activity registration for the given device.</summary>
    public void PutLiveActivityToken(string deviceId, string activityId, string token, string bundleId)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        ArgumentNullException.ThrowIfNull(activityId);
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(bundleId);

        lock (_sync)
        {
            // Entries are keyed by activityId alone, so the same activityId arriving from another
            // device replaces the earlier device's entry.
            _liveActivities[activityId] = new LiveActivityRegistration
            {
                DeviceId = deviceId,
                ActivityId = activityId,
                Token = token,
                BundleId = bundleId,
            };

            PersistLiveActivitiesBestEffort();
        }
    }

    /// <summary>Returns all registered Live Activity tokens for the given device.</summary>
    public IReadOnlyList<LiveActivityRegistration> GetLiveActivityTokensForDevice(string deviceId)
    {
        lock (_sync)
        {
            // The list is copied under the lock, so callers can enumerate it while other threads
            // change the map.
            return _liveActivities.Values
                .Where(la => string.Equals(la.DeviceId, deviceId, StringComparison.Ordinal))
                .ToList();
        }
    }

    /// <summary>Removes the Live Activity registration for the given raw APNs token across all devices.</summary>
    public void RemoveLiveActivityToken(string token)
    {
        lock (_sync)
        {
            // One token may match several activities; all of them are removed.
            var toRemove = _liveActivities.Values
                .Where(la => string.Equals(la.Token, token, StringComparison.Ordinal))
                .Select(la => la.ActivityId)
                .ToList();
            if (toRemove.Count == 0)
                return;

            foreach (var id in toRemove)
                _liveActivities.Remove(id);

            PersistLiveActivitiesBestEffort();
        }
    }
}
