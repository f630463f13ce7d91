using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class NotificationDeliveryFeed
{
    public NotificationDeliveryFeed(WebSocketHandler? broadcaster = null, ILogger<NotificationDeliveryFeed>? logger = null)
    {
        Broadcaster = broadcaster;
        _logger = logger;
    }

    /// <summary>Local listeners of screener alert delivery updates.</summary>
    public event Action<ScreenerAlertDeliveryWsMessage>? OnUpdate;

    /// <summary>Raised once a notification went out, with each channel's result (empty when it was sent).</summary>
    public event Action<NotificationEnvelope, IReadOnlyDictionary<string, string>>? Delivered;

    /// <summary>Tells the listeners a notification went out.</summary>
    public void ReportDelivered(NotificationEnvelope envelope, IReadOnlyDictionary<string, string> results) => Delivered?.Invoke(envelope, results);

    /// <summary>Sends each update to the terminals; null keeps updates local.</summary>
    public WebSocketHandler? Broadcaster { get; }
}
