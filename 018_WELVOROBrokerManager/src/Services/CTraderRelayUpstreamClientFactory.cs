/*
 * Builds a relay upstream client that wraps a CTraderClient configured from a broker connect
 * request. When the normalized provider is the replica venue, the request is first rebuilt as a
 * demo request, and the injected application configuration is ignored. For any other provider, the
 * application's client id and secret take precedence over the request's own. The base URL is split
 * into a separate host and port for the client configuration.
 */
using WELVORO.Core.Configuration;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Api.Connect;
using WELVORO.CTrader.Configuration;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed class CTraderRelayUpstreamClientFactory : IRelayUpstreamClientFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly CTraderApiConfiguration? _applicationConfiguration;

    public bool UsesHostedCTraderConnect(LiveBrokerConnectRequest request)
    {
        // The application secret, when configured, is the one tested; otherwise the request's
        // secret is passed through unchanged, possibly null.
        return CTraderConnect.UsesConnectService(_applicationConfiguration?.ClientSecret ?? request.ClientSecret);
    }

    public CTraderRelayUpstreamClientFactory(ILoggerFactory loggerFactory, CTraderApiConfiguration? application = null)
    {
        _loggerFactory = loggerFactory;
        _applicationConfiguration = application;
    }

    public IRelayUpstreamClient Create(LiveBrokerConnectRequest request)
    {
        // The replica check uses the normalized id, so the request's raw ProviderId spelling does
        // not affect which branch runs.
        var providerId = TradingVenueIds.Normalize(request.ProviderId);

        if (CTraderVenueSupport.IsReplica(providerId))
        {
            // From here on, request is the rebuilt replica request, so the credential and URL
            // reads below see its values.
            request = CreateReplicaConnectRequest(request);
        }

        // A null application for the replica means ClientId and ClientSecret always come from the
        // rebuilt request, never from injected configuration.
        var application = CTraderVenueSupport.IsReplica(providerId) ? null : _applicationConfiguration;
        var cTraderConfiguration = new global::WELVORO.CTrader.Configuration.CTraderConfiguration
        {
            // The replica uses a fixed credential profile and no cache account id; other venues
            // resolve both from the request.
            CredentialProfileId = CTraderVenueSupport.IsReplica(providerId)
                ? TradingVenueIds.CTraderReplica
                : LiveVenueCredentialIdentity.ResolveCTraderCredentialProfileId(
                    request),
            CredentialCacheAccountId = CTraderVenueSupport.IsReplica(providerId)
                ? null
                : request.CredentialCacheAccountId,
            ClientId = application?.ClientId ?? request.ClientId ?? string.Empty,
            ClientSecret = application?.ClientSecret ?? request.ClientSecret ?? string.Empty,
            AccessToken = request.AccessToken ?? string.Empty,
            RefreshToken = request.RefreshToken ?? string.Empty,
            AccountId = request.AccountId,
            IsDemo = request.IsDemo,
            Host = ResolveBaseHost(CTraderVenueSupport.IsReplica(providerId)
                ? CTraderVenueSupport.ResolveReplicaBaseUrl(request.BaseUrl)
                : request.BaseUrl),
            Port = ResolveBasePort(CTraderVenueSupport.IsReplica(providerId)
                ? CTraderVenueSupport.ResolveReplicaBaseUrl(request.BaseUrl)
                : request.BaseUrl),
        };

        var logger = _loggerFactory.CreateLogger<CTraderClient>();
        // The logger is created per call and typed for CTraderClient, and each call returns a new
        // client instance.
        return new CTraderRelayUpstreamClient(new CTraderClient(cTraderConfiguration, logger));
    }

    /// <summary>
    /// Produces a demo request for the replica venue. It forces IsDemo to true and clears
    /// CredentialCacheAccountId and Simulation. Any null or whitespace credential is replaced by a
    /// fixed default string. The base URL goes through the replica resolver, and the remaining
    /// fields are copied as they are.
    /// </summary>
    private static LiveBrokerConnectRequest CreateReplicaConnectRequest(LiveBrokerConnectRequest request)
    {
        return new LiveBrokerConnectRequest
        {
            ProfileId = TradingVenueIds.CTraderReplica,
            ProviderId = TradingVenueIds.CTraderReplica,
            AccountId = request.AccountId,
            CredentialCacheAccountId = null,
            AccountCode = request.AccountCode,
            IsDemo = true,
            ClientId = string.IsNullOrWhiteSpace(request.ClientId) ? "YOUR_CTRADER_CLIENT_ID" : request.ClientId,
            ClientSecret = string.IsNullOrWhiteSpace(request.ClientSecret) ? "YOUR_CTRADER_CLIENT_SECRET" : request.ClientSecret,
            AccessToken = string.IsNullOrWhiteSpace(request.AccessToken) ? "YOUR_CTRADER_ACCESS_TOKEN" : request.AccessToken,
            RefreshToken = string.IsNullOrWhiteSpace(request.RefreshToken) ? "YOUR_CTRADER_REFRESH_TOKEN" : request.RefreshToken,
            BaseUrl = CTraderVenueSupport.ResolveReplicaBaseUrl(request.BaseUrl),
            WebSocketUrl = request.WebSocketUrl,
            MarketDataBaseUrl = request.MarketDataBaseUrl,
            MarketDataWebSocketUrl = request.MarketDataWebSocketUrl,
            MarketDataFeed = request.MarketDataFeed,
            SessionCookie = request.SessionCookie,
            CsrfToken = request.CsrfToken,
            AllowInsecureTls = request.AllowInsecureTls,
            EnableExtendedHours = request.EnableExtendedHours,
            Simulation = null,
        };
    }

    /// <summary>
    /// Returns null for blank input and the parsed host for an absolute URI. Text that does not
    /// parse as an absolute URI is returned trimmed, as if it were already a host name.
    /// </summary>
    private static string? ResolveBaseHost(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        return Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri)
            ? uri.Host
            : baseUrl.Trim();
    }

    /// <summary>
    /// Returns a port only when it differs from the scheme's default. For example, an https URL
    /// with port 5035 gives 5035, an https URL with no port gives null (443 is the default), and
    /// unparsable text also gives null.
    /// </summary>
    private static int? ResolveBasePort(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        return Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri) && !uri.IsDefaultPort
            ? uri.Port
            : null;
    }
}
