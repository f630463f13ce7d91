namespace WELVORO.Api.Services;

/// <summary>
/// The user's confirmation of live trading: whether the verified user has turned on one-click
/// trading for a live account, so that a start on it needs no explicit confirmation.
/// </summary>
public interface IUserTradingConfirmation
{
    bool IsLiveOneClickEnabled(string accountKey, string userId);

    /// <summary>The verified user whose trading-account settings the fleet reads and saves.</summary>
    Task<VerifiedTradingUser> ResolveVerifiedUserAsync(CancellationToken cancellationToken);
}

/// <summary>A verified user: the id that owns trading-account settings.</summary>
public sealed record VerifiedTradingUser(string UserId, bool IsMaintainerBuildUser);
