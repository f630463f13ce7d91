/*
 * Holds the settings for reaching a cTrader account, and IsValid reports whether the client
 * credentials, at least one token and a positive account id are all present.
 */
namespace WELVORO.Core.Configuration;

public sealed class CTraderApiConfiguration
{
    public string? CredentialProfileId { get; set; }
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string? ConnectClientId { get; set; }
    public string? ConnectServiceUrl { get; set; }
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string? OAuthRedirectUri { get; set; }
    /// <summary>The account-discovery REST address; unset, the demo address is used.</summary>
    public string? RestBaseUrl { get; set; }
    public long AccountId { get; set; }
    public bool IsDemo { get; set; } = true;
    public string? Host { get; set; }
    public int? Port { get; set; }

    /// <summary>
    /// Either token is enough, so a configuration holding only a refresh token passes; an AccountId
    /// of zero or below fails.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(ClientId) &&
        !string.IsNullOrWhiteSpace(ClientSecret) &&
        (!string.IsNullOrWhiteSpace(AccessToken) || !string.IsNullOrWhiteSpace(RefreshToken)) &&
        AccountId > 0;
}
