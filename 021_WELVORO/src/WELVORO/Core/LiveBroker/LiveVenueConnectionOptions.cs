using WELVORO.Core.Configuration;
using System.Text.Json.Serialization;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Connection values for a standalone live-broker service.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class LiveVenueConnectionOptions
{
    /// <summary>Gets the database, hub, cache, and host-scope isolation key selected for the venue.</summary>
    public string? ProfileId { get; init; }
    /// <summary>Gets the trading venue identifier.</summary>
    [JsonRequired] public string ProviderId { get; init; } = string.Empty;
    /// <summary>Gets the account number used when credentials must be resolved from persisted account facts.</summary>
    public long AccountId { get; init; }
    /// <summary>Gets the broker account whose rotated credentials authorize session resolution, independent of display binding.</summary>
    public long? CredentialCacheAccountId { get; init; }
    /// <summary>Gets an operator-readable account reference for InteractiveBrokers and other broker-local mappings.</summary>
    public string? AccountCode { get; init; }

    /// <summary>Gets whether the selected venue connection is paper trading.</summary>
    public bool IsDemo { get; init; } = true;

    /// <summary>Gets the OAuth or integration client identifier.</summary>
    public string? ClientId { get; init; }
    /// <summary>Gets the OAuth2 client secret used by the selected venue profile for credential or data authorization.</summary>
    public string? ClientSecret { get; init; }
    /// <summary>Gets the Alpaca paper or live API key; an Interactive Brokers CP profile may leave this blank.</summary>
    public string? ApiKey { get; init; }
    /// <summary>Gets the Alpaca paper or live API secret; an Interactive Brokers CP profile may leave this blank.</summary>
    public string? ApiSecret { get; init; }
    /// <summary>Gets the OAuth or CQG session access token.</summary>
    public string? AccessToken { get; init; }
    /// <summary>Gets the long-lived credential used to replace a short-lived access token.</summary>
    public string? RefreshToken { get; init; }
    /// <summary>Gets TWS sockets or Client Portal Gateway for Interactive Brokers.</summary>
    public string? ConnectionType { get; init; }
    /// <summary>Gets the TWS host.</summary>
    public string? TwsHost { get; init; }
    /// <summary>Gets the authenticated TWS paper or live listener port.</summary>
    public int? TwsPort { get; init; }
    /// <summary>Gets the IBAPI client identity shared when market data and trading intentionally use one socket.</summary>
    public int? TwsClientId { get; init; }
    /// <summary>Gets the TWS connection timeout in seconds.</summary>
    public int? TwsConnectTimeoutSeconds { get; init; }
    /// <summary>Gets explicit acceptance of the paper stop-order disclosure.</summary>
    public bool? ConfirmPaperStopOrderDisclosure { get; init; }
    /// <summary>Gets explicit acceptance that paper orders may remain unpriced or untriggered without a market stream.</summary>
    public bool? ConfirmOrdersWithoutMarketData { get; init; }
    /// <summary>Gets the acknowledged strategy policy for outside-trade protection resizing.</summary>
    public bool? ResizeProtectionAfterOutsideTrade { get; init; }
    /// <summary>Gets an overriding REST or Gateway base URL.</summary>
    public string? BaseUrl { get; init; }
    /// <summary>Gets an overriding trading WebSocket URL.</summary>
    public string? WebSocketUrl { get; init; }
    /// <summary>Gets an overriding market-data REST URL.</summary>
    public string? MarketDataBaseUrl { get; init; }
    /// <summary>Gets an overriding market-data stream URL.</summary>
    public string? MarketDataWebSocketUrl { get; init; }
    /// <summary>Gets the selected market-data feed.</summary>
    public string? MarketDataFeed { get; init; }
    /// <summary>Gets an opaque CQG or Interactive Brokers session cookie.</summary>
    public string? SessionCookie { get; init; }
    /// <summary>Gets the CSRF token paired with an InteractiveBrokers Gateway cookie.</summary>
    public string? CsrfToken { get; init; }
    /// <summary>Gets the Rithmic gateway account username.</summary>
    public string? Username { get; init; }
    /// <summary>Gets the Rithmic gateway credential.</summary>
    public string? Password { get; init; }
    /// <summary>Gets the Rithmic ticker-plant system name and therefore data/venue profile.</summary>
    public string? SystemName { get; init; }

    /// <summary>Gets whether a development CP Gateway on a LAN host may use its self-signed certificate.</summary>
    public bool AllowInsecureTls { get; init; }
    /// <summary>Gets whether opt-in extended-hours routing is enabled for an Alpaca equipment profile.</summary>
    public bool EnableExtendedHours { get; init; } = true;
    /// <summary>Gets the explicit offline-only market, fill, and order-event configuration for development and regression runs.</summary>
    public SimulationVenueOptions? Simulation { get; init; }

    /// <summary>Returns the broker account number or a deterministic blotter code for non-native account names.</summary>
    public string GetAccountIdentifier()
    {
        // Binance is checked before AccountCode, so a supplied account code never replaces the
        // Binance identifier. That identifier hashes the API key with the REST endpoint returned
        // by ResolveBaseUrl, but not the secret. Rotating the secret therefore keeps the
        // identifier, while any change in the resolved endpoint changes it.
        if (TradingVenueIds.Normalize(ProviderId) == TradingVenueIds.Binance)
            return LiveVenueCredentialIdentity.ResolveBinanceAccountIdentifier(
                ApiKey,
                new BinanceApiConfiguration().ResolveBaseUrl(IsDemo, BaseUrl));
        // Other venues prefer a non-blank account code, trimmed and uppercased as Normalize does,
        // so raw and normalized options give the same result: " abc-1 " becomes "ABC-1". An Alpaca
        // account code also takes precedence over the hashed Alpaca identifier.
        if (!string.IsNullOrWhiteSpace(AccountCode))
            return AccountCode.Trim().ToUpperInvariant();
        // For Alpaca without an account code, a blank BaseUrl falls back to the paper or live
        // trading URL chosen by IsDemo, so IsDemo selects which endpoint is hashed. A non-blank
        // BaseUrl is passed as given and canonicalized by NormalizeEndpoint, so host case or a
        // trailing slash does not change the identifier.
        if (TradingVenueIds.IsAlpaca(TradingVenueIds.Normalize(ProviderId)))
            return LiveVenueCredentialIdentity.ResolveAlpacaAccountIdentifier(
                ApiKey,
                string.IsNullOrWhiteSpace(BaseUrl)
                    ? IsDemo ? AlpacaApiConfiguration.PaperTradingBaseUrlValue : AlpacaApiConfiguration.LiveTradingBaseUrlValue
                    : BaseUrl);
        // The remaining venues fall back to AccountId as invariant decimal text, and the default
        // of 0 yields "0". On every path only the provider id is normalized; the other properties
        // are read raw, so this method does not depend on Normalize having been called.
        return AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Returns a copy with defaults, paper/live flags, and account identity normalized.</summary>
    public LiveVenueConnectionOptions Normalize() => new()
    {
        ProfileId = string.IsNullOrWhiteSpace(ProfileId) ? null : ProfileId.Trim(),
        ProviderId = TradingVenueIds.Normalize(ProviderId),
        AccountId = AccountId,
        CredentialCacheAccountId = CredentialCacheAccountId is > 0 ? CredentialCacheAccountId.Value : null,
        AccountCode = string.IsNullOrWhiteSpace(AccountCode) ? null : AccountCode.Trim().ToUpperInvariant(),
        IsDemo = IsDemo,
        ClientId = string.IsNullOrWhiteSpace(ClientId) ? null : ClientId.Trim(),
        ClientSecret = string.IsNullOrWhiteSpace(ClientSecret) ? null : ClientSecret.Trim(),
        ApiKey = string.IsNullOrWhiteSpace(ApiKey) ? null : ApiKey.Trim(),
        ApiSecret = string.IsNullOrWhiteSpace(ApiSecret) ? null : ApiSecret.Trim(),
        AccessToken = string.IsNullOrWhiteSpace(AccessToken) ? null : AccessToken.Trim(),
        RefreshToken = string.IsNullOrWhiteSpace(RefreshToken) ? null : RefreshToken.Trim(),
        ConnectionType = string.IsNullOrWhiteSpace(ConnectionType) ? null : InteractiveBrokersConnectionTypes.Normalize(ConnectionType),
        TwsHost = string.IsNullOrWhiteSpace(TwsHost) ? null : TwsHost.Trim(),
        TwsPort = TwsPort,
        TwsClientId = TwsClientId,
        TwsConnectTimeoutSeconds = TwsConnectTimeoutSeconds,
        ConfirmPaperStopOrderDisclosure = ConfirmPaperStopOrderDisclosure,
        ConfirmOrdersWithoutMarketData = ConfirmOrdersWithoutMarketData,
        ResizeProtectionAfterOutsideTrade = ResizeProtectionAfterOutsideTrade,
        BaseUrl = string.IsNullOrWhiteSpace(BaseUrl) ? null : BaseUrl.Trim(),
        WebSocketUrl = string.IsNullOrWhiteSpace(WebSocketUrl) ? null : WebSocketUrl.Trim(),
        MarketDataBaseUrl = string.IsNullOrWhiteSpace(MarketDataBaseUrl) ? null : MarketDataBaseUrl.Trim(),
        MarketDataWebSocketUrl = string.IsNullOrWhiteSpace(MarketDataWebSocketUrl) ? null : MarketDataWebSocketUrl.Trim(),
        MarketDataFeed = string.IsNullOrWhiteSpace(MarketDataFeed) ? null : MarketDataFeed.Trim().ToLowerInvariant(),
        SessionCookie = string.IsNullOrWhiteSpace(SessionCookie) ? null : SessionCookie.Trim(),
        CsrfToken = string.IsNullOrWhiteSpace(CsrfToken) ? null : CsrfToken.Trim(),
        Username = string.IsNullOrWhiteSpace(Username) ? null : Username.Trim(),
        Password = string.IsNullOrEmpty(Password) ? null : Password,
        SystemName = string.IsNullOrWhiteSpace(SystemName) ? null : SystemName.Trim(),
        AllowInsecureTls = AllowInsecureTls,
        EnableExtendedHours = EnableExtendedHours,
        Simulation = string.Equals(TradingVenueIds.Normalize(ProviderId), TradingVenueIds.Simulation, StringComparison.Ordinal)
            ? (Simulation ?? throw new InvalidDataException($"{nameof(ProviderId)} '{TradingVenueIds.Normalize(ProviderId)}' requires explicit simulation configuration.")).Normalize()
            : null
    };
}
