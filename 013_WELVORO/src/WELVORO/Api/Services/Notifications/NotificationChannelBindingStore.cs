namespace WELVORO.Api.Services.Notifications;

/// <summary>The chat channels a notification is bound to for delivery.</summary>
public sealed class NotificationChannelBindingStore
{
    public const string ChannelTelegram = "telegram";
    public const string ChannelDiscord = "discord";
}
