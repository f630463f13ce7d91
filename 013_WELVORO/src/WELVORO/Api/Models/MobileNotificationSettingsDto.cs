namespace WELVORO.Api.Models;

/// <summary>The notification settings of the paired mobile devices.</summary>
public sealed record MobileNotificationSettingsDto;
