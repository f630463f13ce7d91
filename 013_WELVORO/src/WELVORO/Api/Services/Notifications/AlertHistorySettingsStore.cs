/*
 * Saves alert history settings: they are normalized, serialized to JSON on disk, then made the
 * in-memory current value. Subscribers are notified with the same normalized object that is
 * returned.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class AlertHistorySettingsStore
{
    internal async Task<SentAlertSettingsDto> SaveSettingsAsync(
        SentAlertSettingsDto settings,
        CancellationToken cancellationToken)
    {
        var normalized = Normalize(settings);
        // The temp file sits beside settingsPath, and the overwrite Move replaces settingsPath whole, never
        // half-written.
        var tempPath = settingsPath + ".tmp";
        await File.WriteAllTextAsync(tempPath, WelvoroJsonSerializer.Serialize(normalized), cancellationToken).ConfigureAwait(false);
        File.Move(tempPath, settingsPath, true);
        // The cache and event update only after the move succeeds, so a failed write leaves both
        // unchanged.
        currentSettings = normalized;
        settingsChanged?.Invoke(normalized);
        return normalized;
    }
}
