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
        // The temp file sits beside bbne, and the overwrite Move replaces bbne whole, never
        // half-written.
        var tempPath = bbne + ".tmp";
        await File.WriteAllTextAsync(tempPath, WelvoroJsonSerializer.Serialize(normalized), cancellationToken).ConfigureAwait(false);
        File.Move(tempPath, bbne, true);
        bbng = normalized;
        // Listeners are notified only after the file is replaced.
        bbnh?.Invoke(normalized);
        return normalized;
    }
}
