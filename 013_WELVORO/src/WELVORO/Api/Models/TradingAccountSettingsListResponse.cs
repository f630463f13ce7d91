/*
 * Returns the account settings for one verified user, and whether that user is the maintainer
 * build user.
 */
namespace WELVORO.Api.Models;

/// <summary>The verified user's trading-account settings.</summary>
public sealed class TradingAccountSettingsListResponse
{
    public string VerifiedUserId { get; init; } = string.Empty;
    public bool IsMaintainerBuildUser { get; init; }
    public IReadOnlyList<TradingAccountSettingsDto> Accounts { get; init; } = [];
}
