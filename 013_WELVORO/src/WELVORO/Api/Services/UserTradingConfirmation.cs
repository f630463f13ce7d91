namespace WELVORO.Api.Services;

/// <summary>
/// Stand-in for the sign-in service that verifies the trading user, which is not part of this
/// build: the verified user is the local operating-system user, never a maintainer-build user, and
/// no live account has one-click trading confirmed, so every live start still asks for explicit
/// confirmation.
/// </summary>
public sealed class UserTradingConfirmation : IUserTradingConfirmation
{
    public bool IsLiveOneClickEnabled(string accountKey, string userId) => false;

    public Task<VerifiedTradingUser> ResolveVerifiedUserAsync(CancellationToken cancellationToken)
        => Task.FromResult(new VerifiedTradingUser(Environment.UserName, false));
}
