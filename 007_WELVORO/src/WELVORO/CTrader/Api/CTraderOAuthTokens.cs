#nullable enable
namespace WELVORO.CTrader.Api;

/// <summary>OAuth token pair for cTrader Web API calls.</summary>
/// <param name="AccessToken">cTrader Web API access token.</param>
/// <param name="RefreshToken">OAuth refresh token.</param>
/// <param name="ExpiresInSeconds">Token lifetime in seconds.</param>
public sealed record CTraderOAuthTokens(
    string AccessToken,
    string RefreshToken,
    long ExpiresInSeconds);
