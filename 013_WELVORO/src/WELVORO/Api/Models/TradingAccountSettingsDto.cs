namespace WELVORO.Api.Models;

/// <summary>One account's trading settings for one user: whether a live start on it needs no explicit confirmation.</summary>
public sealed class TradingAccountSettingsDto
{
    public string AccountId { get; init; } = string.Empty;
    public string? AccountMode { get; init; }
    public bool OneClickEnabled { get; init; }
    public DateTime? UpdatedAtUtc { get; init; }
}
