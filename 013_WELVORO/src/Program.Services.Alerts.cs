using WELVORO.Api.Services;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;

public partial class Program
{
    // Sent alerts keep their history under the data folder; the feeds and stores it is handed
    // are optional.
    static partial void AddAlertServices(IServiceCollection services)
    {
        services.AddSingleton(sp => new SentAlertService(sp.GetRequiredService<WelvoroConfiguration>().DataFolder,
            sp.GetRequiredService<NotificationActionStore>(), sp.GetService<NotificationDeliveryFeed>(),
            sp.GetService<NotificationReplyProcessor>(), sp.GetService<AlertHistorySettingsStore>(),
            message => sp.GetRequiredService<WebSocketHandler>().BroadcastToAllAsync(message), null, sp.GetService<ILogger<SentAlertService>>()));
        services.AddSingleton<StandaloneAlertService>();
        services.AddSingleton<StandaloneAlertDataSourceFactory>();
        services.AddSingleton<StandaloneAlertMarketDataHub>();
    }
}
