namespace WELVORO.Api.Models;

/// <summary>The accounts a bulk one-click change saved, for the verified user.</summary>
public sealed class TradingAccountOneClickBulkResponse
{
    public string VerifiedUserId { get; init; } = string.Empty;
    public bool IsMaintainerBuildUser { get; init; }
    public IReadOnlyList<TradingAccountSettingsDto> Accounts { get; init; } = [];
}
