namespace WELVORO.Api.Services.Notifications;

/// <summary>The shared run-time state of the notification channels, read by the status endpoints.</summary>
public sealed class NotificationRuntimeStatus;
