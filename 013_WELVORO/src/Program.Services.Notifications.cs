using Microsoft.Extensions.DependencyInjection.Extensions;
using WELVORO.Api.Security.DeviceAccess;
using WELVORO.Api.Services;
using WELVORO.Api.Services.DevicePush;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;

public partial class Program
{
    // The event reminders: one service, also run in the background to fire the due reminders.
    // The notification queue and its dispatcher to Telegram, Discord (at the addresses of
    // Notifications:TelegramApiUrl / DiscordApiUrl, else their own) and device push (APNs keys
    // and hosts from the DevicePush section; without keys no push is sent).
    static partial void AddNotificationServices(IServiceCollection services)
    {
        services.AddSingleton<EventReminderService>();
        services.AddHostedService(sp => sp.GetRequiredService<EventReminderService>());
        services.AddSingleton<NotificationPublisher>();
        services.AddSingleton<INotificationPublisher>(sp => sp.GetRequiredService<NotificationPublisher>());
        services.TryAddSingleton<NotificationSettingsStore>();
        services.TryAddSingleton(sp => new NotificationDeliveryFeed(sp.GetService<WebSocketHandler>(), sp.GetService<ILogger<NotificationDeliveryFeed>>()));
        services.AddSingleton(_ => new NotificationActionStore());
        services.AddSingleton<NotificationReplyProcessor>();
        services.AddSingleton<NotificationRuntimeStatus>();
        services.AddHttpClient(TelegramBotClient.HttpClientName).ConfigureHttpClient((sp, client) => SetBaseAddress(sp, client, "Notifications:TelegramApiUrl"));
        services.AddHttpClient(DiscordBotClient.HttpClientName).ConfigureHttpClient((sp, client) => SetBaseAddress(sp, client, "Notifications:DiscordApiUrl"));
        services.AddSingleton<TelegramBotClient>();
        services.AddSingleton<DiscordBotClient>();
        services.TryAddSingleton(sp => new PairedDeviceRegistry(Path.Combine(DataFolderOf(sp), "devices", "paired-devices.json"),
            sp.GetRequiredService<ILogger<PairedDeviceRegistry>>()));
        services.AddSingleton(sp => new DevicePushStore(sp.GetRequiredService<ILogger<DevicePushStore>>(), Path.Combine(DataFolderOf(sp), "devices", "push-registrations.json")));
        services.AddSingleton(sp =>
        {
            var section = sp.GetRequiredService<IConfiguration>().GetSection("DevicePush");
            var options = section.Get<DevicePushOptions>();
            // The push service's addresses are settings too (DevicePush:ApnsHost / ApnsSandboxHost).
            DevicePushOptions.ApnsHost = section["ApnsHost"] ?? DevicePushOptions.ApnsHost;
            DevicePushOptions.ApnsSandboxHost = section["ApnsSandboxHost"] ?? DevicePushOptions.ApnsSandboxHost;
            IDevicePushSender[] senders = string.IsNullOrWhiteSpace(options?.ApnsKeyPath) ? []
                : [new ApnsPushSender(sp.GetRequiredService<IHttpClientFactory>().CreateClient(), options, sp.GetRequiredService<ILogger<ApnsPushSender>>())];
            return new DevicePushService(sp.GetRequiredService<WebSocketHandler>(), sp.GetRequiredService<DevicePushStore>(),
                sp.GetRequiredService<PairedDeviceRegistry>(), senders, sp.GetRequiredService<ILogger<DevicePushService>>());
        });
        services.AddHostedService(sp => sp.GetRequiredService<DevicePushService>());
        services.AddSingleton(sp => new NotificationDispatchHostedService(sp.GetRequiredService<NotificationPublisher>(),
            sp.GetRequiredService<NotificationSettingsStore>(), sp.GetRequiredService<NotificationActionStore>(),
            sp.GetRequiredService<TelegramBotClient>(), sp.GetRequiredService<DiscordBotClient>(), sp.GetRequiredService<NotificationRuntimeStatus>(),
            sp.GetRequiredService<ILogger<NotificationDispatchHostedService>>(), sp.GetService<NotificationDeliveryFeed>(), sp.GetService<DevicePushService>()));
        services.AddHostedService(sp => sp.GetRequiredService<NotificationDispatchHostedService>());
        // The sent-alert history, as the alerts' hook registers it first; it is made on first use,
        // and its constructor reads ProviderCatalog.bAw.
        services.TryAddSingleton(sp => new SentAlertService(sp.GetRequiredService<WelvoroConfiguration>().DataFolder,
            sp.GetRequiredService<NotificationActionStore>(), sp.GetService<NotificationDeliveryFeed>(),
            sp.GetService<NotificationReplyProcessor>(), sp.GetService<AlertHistorySettingsStore>(),
            message => sp.GetRequiredService<WebSocketHandler>().BroadcastToAllAsync(message), null, sp.GetService<ILogger<SentAlertService>>()));
    }

    private static void SetBaseAddress(IServiceProvider services, HttpClient client, string key)
    {
        var address = services.GetRequiredService<IConfiguration>()[key];
        if (!string.IsNullOrWhiteSpace(address))
            client.BaseAddress = new Uri(address);
    }
}
