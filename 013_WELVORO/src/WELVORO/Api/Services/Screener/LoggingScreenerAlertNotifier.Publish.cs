/*
 * Turns one screener alert into a notification envelope for one chat integration and offers it to
 * the notification publisher. Only when the publisher accepts the envelope is a delivery message
 * naming the screener also sent on the feed, without being awaited.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Screener;

public sealed partial class LoggingScreenerAlertNotifier
{
    /// <summary>The chat integrations a screener rule can name.</summary>
    private static class IntegrationIds
    {
        /// <summary>
        /// Integration ids as screener rules spell them, in lower case.
        /// </summary>
        public const string Telegram = "telegram";
        public const string Discord = "discord";
    }

    /// <summary>
    /// Queues the alert for one chat integration, to the rule's destination when it names one (else
    /// the integration's default), and tells the screener's terminals; a refused enqueue is logged
    /// and gives false.
    /// </summary>
    private bool Publish(ScreenerAlertNotification notification, string integrationId, string? destinationId)
    {
        // NotificationId adds the firing time in round-trip format and the integration id, so each
        // integration and each firing gets its own id. EventId is shared across both. Context
        // defaults to an empty map, and DestinationIds holds the trimmed destination or is empty.
        var alert = notification.Alert;
        var envelope = new NotificationEnvelope
        {
            NotificationId = $"screener:{notification.ScreenerId}:{alert.RuleId}:{alert.RowId}:{alert.FiredAtUtc:O}:{integrationId}",
            EventId = $"{notification.ScreenerId}:{alert.RuleId}:{alert.RowId}",
            Id = alert.RuleId,
            Title = notification.ScreenerName,
            Body = alert.Message,
            Message = alert.Message,
            Severity = alert.Severity,
            SourceKind = "screener",
            SourceId = notification.ScreenerId,
            Timestamp = alert.FiredAtUtc.ToString("O"),
            Symbol = alert.Symbol,
            Timeframe = alert.Timeframe,
            Context = notification.Context ?? new Dictionary<string, string>(),
            DestinationIds = string.IsNullOrWhiteSpace(destinationId) ? [] : [destinationId.Trim()],
            IndicatorSpecs = notification.ChartIndicators,
            ChartIndicatorDefinitions = notification.ChartIndicatorDefinitions,
            IndicatorSeries = notification.IndicatorSeries,
            ScreenerRowSpec = notification.Row,
            ReplyActions = notification.ReplyActions
        };
        // A refused envelope is not retried here, and no terminal message is sent for it.
        if (!notificationPublisher.TryEnqueue(envelope))
        {
            logger.LogWarning("Screener alert {ScreenerId}/{RuleId}/{Row} was refused by the {Integration} queue.",
                notification.ScreenerId, alert.RuleId, alert.RowId, integrationId);
            return false;
        }
        // The feed task is discarded with CancellationToken.None, so true is returned however that
        // send later ends.
        _ = feed.PublishAsync(new ScreenerAlertDeliveryWsMessage { ScreenerId = notification.ScreenerId }, CancellationToken.None);
        return true;
    }
}
