using WELVORO.Core.Configuration;

namespace WELVORO.Core.LiveBroker;

/// <summary>What a Rithmic system name says about the venue.</summary>
public static class RithmicVenueCredentials
{
    /// <summary>
    /// A test system is a demo venue: its name contains "Test" in any case, as the configuration's
    /// default "Rithmic Test" does.
    /// </summary>
    public static bool IsDemoSystem(string? systemName)
        => systemName?.Contains("Test", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The relay's connect request for a Rithmic venue: the options' own login wins, then the saved,
    /// secret-file and configured credentials; a disabled venue or a missing user or password throws.
    /// </summary>
    public static LiveBrokerConnectRequest Resolve(LiveVenueConnectionOptions options, RithmicApiConfiguration configuration, string dataDirectory)
    {
        configuration.EnsureEnabled();
        var credentials = RithmicCredentialResolver.Resolve(configuration, dataDirectory, options.WebSocketUrl, options.SystemName, options.Username, options.Password);
        if (!credentials.HasUser || !credentials.HasPassword)
            throw new InvalidOperationException(RithmicApiConfiguration.CredentialsMissingMessage);
        return ToConnectRequest(options, credentials.Uri, credentials.SystemName, credentials.User, credentials.Password, IsDemoSystem(credentials.SystemName));
    }

    /// <summary>The options as the relay's connect request, with the resolved login in place.</summary>
    internal static LiveBrokerConnectRequest ToConnectRequest(LiveVenueConnectionOptions o, string webSocketUrl, string? systemName, string? user, string? password, bool isDemo) => new()
    {
        ProtocolVersion = LiveBrokerProtocol.Version,
        ProfileId = o.ProfileId, ProviderId = o.ProviderId, AccountId = o.AccountId, CredentialCacheAccountId = o.CredentialCacheAccountId,
        AccountCode = o.AccountCode, IsDemo = isDemo, ClientId = o.ClientId, ClientSecret = o.ClientSecret, ApiKey = o.ApiKey,
        ApiSecret = o.ApiSecret, AccessToken = o.AccessToken, RefreshToken = o.RefreshToken, ConnectionType = o.ConnectionType,
        TwsHost = o.TwsHost, TwsPort = o.TwsPort, TwsClientId = o.TwsClientId, TwsConnectTimeoutSeconds = o.TwsConnectTimeoutSeconds,
        ConfirmPaperStopOrderDisclosure = o.ConfirmPaperStopOrderDisclosure, ConfirmOrdersWithoutMarketData = o.ConfirmOrdersWithoutMarketData,
        ResizeProtectionAfterOutsideTrade = o.ResizeProtectionAfterOutsideTrade, BaseUrl = o.BaseUrl, WebSocketUrl = webSocketUrl,
        MarketDataBaseUrl = o.MarketDataBaseUrl, MarketDataWebSocketUrl = o.MarketDataWebSocketUrl, MarketDataFeed = o.MarketDataFeed,
        SessionCookie = o.SessionCookie, CsrfToken = o.CsrfToken, Username = user, Password = password, SystemName = systemName,
        AllowInsecureTls = o.AllowInsecureTls, EnableExtendedHours = o.EnableExtendedHours, Simulation = o.Simulation
    };
}

/// <summary>The relay's connect request for a CQG venue.</summary>
public static class CqgVenueCredentials
{
    /// <summary>
    /// The options' own login wins, then the saved, secret-file and configured credentials; a
    /// disabled venue or a missing user or password throws.
    /// </summary>
    public static LiveBrokerConnectRequest Resolve(LiveVenueConnectionOptions options, CqgApiConfiguration configuration, string dataDirectory)
    {
        configuration.EnsureEnabled();
        var credentials = CqgCredentialResolver.Resolve(configuration, dataDirectory, options.WebSocketUrl, options.Username, options.Password);
        if (!credentials.HasUser || !credentials.HasPassword)
            throw new InvalidOperationException(CqgApiConfiguration.CredentialsMissingMessage);
        return RithmicVenueCredentials.ToConnectRequest(options, credentials.Uri, null, credentials.User, credentials.Password, options.IsDemo);
    }
}
