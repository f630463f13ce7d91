using WELVORO.CTrader.Api;

namespace WELVORO.CTrader.Configuration;

/// <summary>Hands the tokens of a completed sign-in to the cTrader client's credential store.</summary>
public static class CTraderAccessCoordinator
{
    /// <summary>
    /// Writes the reconnected tokens as the configured profile's credentials and clears its
    /// sign-in requirement, as a sign-in for discovery does.
    /// </summary>
    public static Task SeedFromReconnectAsync(
        CTraderConfiguration configuration,
        string accessToken,
        string refreshToken,
        long? explicitTraderAccountId,
        CancellationToken cancellationToken) =>
        CTraderClient.PrepareForSignInDiscoveryAsync(configuration, accessToken, refreshToken, explicitTraderAccountId ?? 0, cancellationToken);
}
