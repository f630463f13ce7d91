/*
 * Passes a screener alert delivery update first to an optional in-process listener, then to an
 * optional broadcaster addressed by screener id. Exceptions from either are logged as warnings and
 * swallowed, so a failing listener never blocks the broadcast and neither failure reaches the
 * caller.
 */
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class NotificationDeliveryFeed
{
    private readonly ILogger<NotificationDeliveryFeed>? _logger;

    public async Task PublishAsync(ScreenerAlertDeliveryWsMessage update, CancellationToken cancellationToken)
    {
        try
        {
            OnUpdate?.Invoke(update);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Screener alert delivery update listener failed for {ScreenerId}", update.ScreenerId);
        }

        // Without a broadcaster, only the listener gets the update.
        if (Broadcaster is null)
            return;

        try
        {
            await Broadcaster.BroadcastToScreenerAsync(update.ScreenerId, update).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Screener alert delivery update broadcast failed for {ScreenerId}", update.ScreenerId);
        }
    }
}
