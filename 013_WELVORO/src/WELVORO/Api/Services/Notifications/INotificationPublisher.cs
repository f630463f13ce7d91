namespace WELVORO.Api.Services.Notifications;

/// <summary>Takes notifications for delivery; false when one cannot be queued.</summary>
public interface INotificationPublisher
{
    bool TryEnqueue(NotificationEnvelope envelope);
}
