namespace WELVORO.CTrader.Configuration;

/// <summary>
/// Holds all configuration parameters needed to connect to the cTrader Open API.
/// </summary>
public sealed class CTraderConfiguration
{
    // -- Application credentials -----------------------------------------------
    /// <summary>
    /// Retains an explicitly stored credential profile ID when later prompts
    /// mutate only the broker environment settings.
    /// </summary>
    public string? CredentialProfileId { get; set; }

    /// <summary>
    /// Retains a verified OAuth account selection while <see cref="AccountId"/>
    /// follows its active Demo/Live connection environment.
    /// </summary>
    public long? CredentialCacheAccountId { get; set; }

    /// <summary>cTrader Open API application Client Id.</summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>cTrader Open API application Client Secret.</summary>
    public string ClientSecret { get; set; } = string.Empty;

    // -- Account ---------------------------------------------------------------
    /// <summary>
    /// OAuth Profile-API access token.
    /// Optional for an unlinked application connection.
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>OAuth refresh token used to renew access tokens automatically.</summary>
    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>cTrader account ID.</summary>
    public long AccountId { get; set; }

    // -- Environment -----------------------------------------------------------
    /// <summary>When <c>true</c> connects to the cTrader demo environment; <c>false</c> uses live.</summary>
    public bool IsDemo { get; set; } = true;

    // -- Connection defaults (rarely need changing) -----------------------------
    /// <summary>WebSocket host.</summary>
    public string Host { get; set; }

    /// <summary>WebSocket port.</summary>
    public int? Port { get; set; }

    /// <summary>How long a subscribe or unsubscribe request waits for the broker's acknowledgement.</summary>
    public TimeSpan BrokerCancelAckTimeout { get; set; } = TimeSpan.FromSeconds(30);

    // -- Validation ------------------------------------------------------------
    /// <summary>
    /// Returns <c>true</c> when a selected cTrader account supplies the broker
    /// credentials required for a linked API session.
    /// </summary>
    public bool IsValid =>
        HasApplicationCredentials && AccountId > 0;

    /// <summary>
    /// Indicates whether the application identity fields are present together
    /// with at least one OAuth token (access or refresh) that can authorise a session.
    /// </summary>
    public bool HasApplicationCredentials =>
        !string.IsNullOrWhiteSpace(ClientId) &&
        !string.IsNullOrWhiteSpace(ClientSecret) &&
        (!string.IsNullOrWhiteSpace(AccessToken) || !string.IsNullOrWhiteSpace(RefreshToken));

    /// <summary>MarketId used by WELVORO for ordering and duplication markers.</summary>
    public string GetMarketIdentifier() => $"CTRDR_{AccountId}";
}
