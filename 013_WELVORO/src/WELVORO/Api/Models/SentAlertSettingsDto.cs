namespace WELVORO.Api.Models;

/// <summary>How sent alerts are kept: days of history, and days their chart captures are kept.</summary>
public sealed record SentAlertSettingsDto
{
    public int RetentionDays { get; init; } = 30;
    public int ChartRetentionDays { get; init; } = 7;
}
