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

    /// <summary>Sends each update to the terminals; null keeps updates local.</summary>
    public WebSocketHandler? Broadcaster { get; }
}
