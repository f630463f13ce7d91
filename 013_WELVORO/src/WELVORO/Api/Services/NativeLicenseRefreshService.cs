/*
 * Runs one native license heartbeat when the host starts, and logs whether the license was
 * refreshed. It skips the heartbeat when licensing is disabled, not activated, or under a
 * developer override with no key id. A helper broadcasts licensing notices to all clients and logs
 * any failure instead of throwing.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class NativeLicenseRefreshService : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This status call sits outside the try, so an exception here ends ExecuteAsync rather
        // than being logged as a refresh failure.
        var status = await _client.GetStatusAsync(stoppingToken).ConfigureAwait(false);
        if (!status.Enabled || !status.Activated || (status.DeveloperOverrideActive && string.IsNullOrWhiteSpace(status.KeyId)))
        {
            return;
        }

        try
        {
            var result = await _client.HeartbeatAsync(stoppingToken).ConfigureAwait(false);
            if (result.Refreshed)
            {
                _logger.LogInformation("Native license heartbeat refreshed. Status: {Status}, expires: {ExpiresAt}", result.LicenseStatus.Status, result.LicenseStatus.ExpiresAtUtc);
            }
            else
            {
                // A heartbeat that returns without refreshing is only logged. A null message is
                // replaced with a generic text.
                _logger.LogWarning("Native license heartbeat did not refresh. Status: {Status}, message: {Message}", result.Status, result.Message ?? "Unknown license refresh failure.");
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Native license startup refresh failed.");
        }
    }

    private async Task BroadcastLicensingNoticeAsync(LicensingNoticeUpdatedWsMessage message)
    {
        try
        {
            await _licensingNotices.BroadcastToAllAsync(message).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Licensing notice broadcast failed.");
        }
    }
}
