/*
 * Handles a screener alert by logging it when email is among its channels and publishing it for
 * Telegram and Discord when those are selected, returning whether every publish was accepted.
 */
using WELVORO.Api.Services.Notifications;
using WELVORO.Screener.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Screener notifier that records email alerts in the log and forwards Telegram and Discord
/// alerts through the notification publisher.
/// </summary>
public sealed partial class LoggingScreenerAlertNotifier(
    ILogger<LoggingScreenerAlertNotifier> logger, INotificationPublisher notificationPublisher,
    NotificationDeliveryFeed feed) : IScreenerAlertNotifier
{
    public bool TryEnqueue(ScreenerAlertNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        ScreenerAlertEvent alert = notification.Alert;
        AlertRule rule = notification.Rule;
        // Starts true, so an alert with only email, or with no channels, reports success; email
        // logging never changes it.
        var accepted = true;

        if (alert.Channels.Contains(AlertChannel.Email))
            logger.LogInformation(
                "Screener alert {ScreenerId}/{RuleId}/{Row} queued for email: {To}. {Message}",
                notification.ScreenerId,
                alert.RuleId,
                alert.RowId,
                string.IsNullOrWhiteSpace(rule.EmailTo) ? "<unset>" : rule.EmailTo,
                alert.Message);

        if (alert.Channels.Contains(AlertChannel.Telegram))
            accepted &= this.Publish(notification, IntegrationIds.Telegram, rule.TelegramChatId);
        if (alert.Channels.Contains(AlertChannel.Discord))
            accepted &= this.Publish(notification, IntegrationIds.Discord, rule.DiscordChannelId);
        return accepted;
    }
}
