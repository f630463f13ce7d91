/*
 * Resolves Interactive Brokers gateway credentials by combining caller values, configuration
 * defaults and session state held in InteractiveBrokersAuthStateStore. ApplyPersistedAuth fills a
 * venue's missing session cookie from that store. Normalize folds an auth request and the
 * configured options into a ResolvedAuthContext, which carries both the source and the gateway
 * base URLs.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

public sealed partial class InteractiveBrokersGatewayAuthService : IDisposable
{
    private readonly WelvoroConfiguration _config;
    private readonly InteractiveBrokersAuthStateStore _authStateStore;
    private readonly ILogger<InteractiveBrokersGatewayAuthService> _logger;
    private readonly Task _backgroundRefreshTask;
    private bool _disposed;

    /// <summary>
    /// Returns the normalized venue unchanged unless it is an Interactive Brokers venue with no
    /// token or cookie of its own, has a base URL and account code, and the store holds a state for
    /// that base URL, account code and demo flag.
    /// </summary>
    public LiveVenueConnectionOptions ApplyPersistedAuth(LiveVenueConnectionOptions? venue)
    {
        var normalized = (venue ?? new LiveVenueConnectionOptions()).Normalize();
        if (!TradingVenueIds.IsInteractiveBrokers(normalized.ProviderId))
            return normalized;

        // Explicit credentials win, so stored state never replaces a token or cookie the venue
        // already carries.
        if (!string.IsNullOrWhiteSpace(normalized.AccessToken) || !string.IsNullOrWhiteSpace(normalized.SessionCookie))
            return normalized;

        // The store lookup is keyed on base URL and account code, so without either nothing can
        // match.
        if (string.IsNullOrWhiteSpace(normalized.BaseUrl) || string.IsNullOrWhiteSpace(normalized.AccountCode))
            return normalized;

        var persisted = _authStateStore.Get(normalized.BaseUrl, normalized.AccountCode, normalized.IsDemo);
        if (persisted == null)
            return normalized;

        // Every option is copied from the venue except SessionCookie, which comes from the stored
        // state. CsrfToken keeps the venue's value unless it is null, in which case the stored one
        // is used, and the result is normalized again.
        return new LiveVenueConnectionOptions
        {
            ProfileId = normalized.ProfileId,
            ProviderId = normalized.ProviderId,
            AccountId = normalized.AccountId,
            CredentialCacheAccountId = normalized.CredentialCacheAccountId,
            AccountCode = normalized.AccountCode,
            IsDemo = normalized.IsDemo,
            ClientId = normalized.ClientId,
            ClientSecret = normalized.ClientSecret,
            ApiKey = normalized.ApiKey,
            ApiSecret = normalized.ApiSecret,
            AccessToken = normalized.AccessToken,
            RefreshToken = normalized.RefreshToken,
            ConnectionType = normalized.ConnectionType,
            TwsHost = normalized.TwsHost,
            TwsPort = normalized.TwsPort,
            TwsClientId = normalized.TwsClientId,
            TwsConnectTimeoutSeconds = normalized.TwsConnectTimeoutSeconds,
            ConfirmPaperStopOrderDisclosure = normalized.ConfirmPaperStopOrderDisclosure,
            ConfirmOrdersWithoutMarketData = normalized.ConfirmOrdersWithoutMarketData,
            ResizeProtectionAfterOutsideTrade = normalized.ResizeProtectionAfterOutsideTrade,
            BaseUrl = normalized.BaseUrl,
            WebSocketUrl = normalized.WebSocketUrl,
            MarketDataBaseUrl = normalized.MarketDataBaseUrl,
            MarketDataWebSocketUrl = normalized.MarketDataWebSocketUrl,
            MarketDataFeed = normalized.MarketDataFeed,
            SessionCookie = persisted.SessionCookie,
            CsrfToken = normalized.CsrfToken ?? persisted.CsrfToken,
            Username = normalized.Username,
            Password = normalized.Password,
            SystemName = normalized.SystemName,
            AllowInsecureTls = normalized.AllowInsecureTls,
            EnableExtendedHours = normalized.EnableExtendedHours,
            Simulation = normalized.Simulation
        }.Normalize();
    }

    /// <summary>
    /// A non-blank request value is trimmed and overrides the matching configuration value, and a
    /// missing InteractiveBrokers section falls back to default options. IsDemo is resolved first
    /// because the default base URL depends on it.
    /// </summary>
    private ResolvedAuthContext Normalize(InteractiveBrokersAuthRequest? request)
    {
        var options = _config.InteractiveBrokers ?? new InteractiveBrokersApiConfiguration();
        string baseUrl;
        var isDemo = request?.IsDemo ?? options.IsDemo;
        baseUrl = string.IsNullOrWhiteSpace(request?.BaseUrl) ? options.ResolveBaseUrl(isDemo) : request.BaseUrl.Trim();
        var accountCode = string.IsNullOrWhiteSpace(request?.AccountCode) ? options.AccountCode : request.AccountCode.Trim().ToUpperInvariant();
        var allowInsecureTls = request?.AllowInsecureTls ?? options.AllowInsecureTls;
        var gatewayBaseUrl = ResolveGatewayBaseUrl(options, request?.BaseUrl, baseUrl, isDemo);
        var accessToken = string.IsNullOrWhiteSpace(request?.AccessToken) ? options.AccessToken : request.AccessToken.Trim();
        var sessionCookie = string.IsNullOrWhiteSpace(request?.SessionCookie) ? options.SessionCookie : request.SessionCookie.Trim();
        var csrfToken = string.IsNullOrWhiteSpace(request?.CsrfToken) ? options.CsrfToken : request.CsrfToken.Trim();
        // HasCredentials only requires a base URL and account code, so it can be true when no
        // token or cookie exists.
        var hasCredentials = !string.IsNullOrWhiteSpace(baseUrl) && !string.IsNullOrWhiteSpace(accountCode);
        // Trailing slashes are stripped from the source URL, so a path ending "/api/" becomes
        // "/api", and a null account code becomes an empty string.
        return new ResolvedAuthContext(baseUrl?.Trim().TrimEnd('/') ?? string.Empty, gatewayBaseUrl, accountCode?.Trim().ToUpperInvariant() ?? string.Empty, isDemo, allowInsecureTls, accessToken, sessionCookie, csrfToken, hasCredentials);
    }

    /// <summary>
    /// SourceBaseUrl holds the requested or configured URL, and BaseUrl holds the resolved gateway
    /// URL.
    /// </summary>
    private sealed record ResolvedAuthContext(
        string SourceBaseUrl,
        string BaseUrl,
        string AccountCode,
        bool IsDemo,
        bool AllowInsecureTls,
        string? AccessToken,
        string? SessionCookie,
        string? CsrfToken,
        bool HasCredentials);

    private sealed record PersistedAuthSnapshot(
        bool IsAuthenticated,
        bool IsConnected,
        bool IsCompeting,
        bool IsEstablished,
        InteractiveBrokersPersistedAuthState State,
        string? Message,
        bool IsRestored);
}
