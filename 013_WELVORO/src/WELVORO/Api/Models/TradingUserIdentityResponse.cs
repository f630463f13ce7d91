namespace WELVORO.Api.Models;

/// <summary>The verified user that trading-account settings belong to.</summary>
public sealed class TradingUserIdentityResponse
{
    public string UserId { get; init; } = string.Empty;
    public bool IsMaintainerBuildUser { get; init; }
}
