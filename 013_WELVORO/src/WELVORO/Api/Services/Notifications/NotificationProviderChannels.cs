namespace WELVORO.Api.Services.Notifications;

/// <summary>The chat providers replies come from, named as the transports name them.</summary>
public static class NotificationProviderChannels
{
    /// <summary>Trimmed and lower-cased, so "Telegram " reads as the Telegram transport's id.</summary>
    public static string Normalize(string? provider) => (provider ?? string.Empty).Trim().ToLowerInvariant();
}

/// <summary>The Telegram transport, sent through <see cref="TelegramBotClient"/>.</summary>
public static class TelegramNotificationTransport
{
    public const string ProviderId = NotificationChannelBindingStore.ChannelTelegram;
}

/// <summary>The Discord transport, sent through <see cref="DiscordBotClient"/>.</summary>
public static class DiscordNotificationTransport
{
    public const string ProviderId = NotificationChannelBindingStore.ChannelDiscord;
}
