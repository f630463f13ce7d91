namespace WELVORO.Api.Models;

/// <summary>How sent alerts are kept.</summary>
public sealed record SentAlertSettingsDto;
