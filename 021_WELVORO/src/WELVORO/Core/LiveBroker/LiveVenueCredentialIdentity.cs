using WELVORO.Core.Configuration;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WELVORO.Core.LiveBroker;

/// <summary>Derives non-secret operational identifiers and isolated runtime cache keys from supplied credentials.</summary>
public static class LiveVenueCredentialIdentity
{
    private const string ACCOUNT_PREFIX = "account:";
    private const string PROFILE_ACCOUNT_SEPARATOR = "/";

    /// <summary>Resolves the account number whose Binance credential namespace is in use.</summary>
    /// <param name="apiKey">Potentially masked public API key returned by authenticated Binance equipment facts.</param>
    /// <param name="endpoint">Selected REST endpoint including environment and account isolation.</param>
    /// <returns>Credential-only binding number that must not reveal API or secret values.</returns>
    public static string ResolveBinanceAccountIdentifier(string apiKey, string endpoint) =>
        "binance:" + HashIdentity("binance", apiKey, NormalizeEndpoint(endpoint));

    /// <summary>Creates a non-secret cache identity for supplied Binance credential material.</summary>
    /// <param name="options">Canonical venue credentials whose supplied material defines account isolation.</param>
    /// <returns>A lowercase SHA-256 prefix containing provider, secret, endpoint, declared account code, and environment dimensions.</returns>
    public static string ResolveBinanceConnectionKey(LiveVenueConnectionOptions options) =>
        HashIdentity(
            "binance",
            options.ApiKey,
            options.ApiSecret,
            NormalizeEndpoint(options.BaseUrl),
            options.AccountCode,
            options.IsDemo ? "demo" : "live");

    /// <summary>Creates a non-secret cache identity for a supplied Binance REST and WebSocket credential set.</summary>
    /// <param name="configuration">Configured or per-request account-local Binance account credentials and targets.</param>
    /// <returns>A lowercase SHA-256 prefix so runtime caches never persist or display account secrets.</returns>
    public static string ResolveBinanceConnectionKey(BinanceApiConfiguration configuration) =>
        HashIdentity(
            "binance-equipment",
            configuration.ApiKey,
            configuration.ApiSecret,
            NormalizeEndpoint(configuration.ResolveBaseUrl()),
            NormalizeEndpoint(configuration.ResolveWebSocketUrl()),
            configuration.AccountCurrency.Trim().ToUpperInvariant(),
            configuration.IsDemo ? "demo" : "live");

    /// <summary>Resolves a stable non-secret Alpaca account identifier from its credentials and trading endpoint.</summary>
    /// <param name="apiKey">Potentially masked public API key returned by authenticated Alpaca equipment facts.</param>
    /// <param name="tradingEndpoint">Selected Alpaca REST endpoint including paper, broker, or assigned routing.</param>
    /// <returns>Credential-only blotter identity. Other holders of the same account can derive it without learning access material.</returns>
    public static string ResolveAlpacaAccountIdentifier(
        string apiKey,
        string tradingEndpoint)
    {
        var endpoint = NormalizeEndpoint(tradingEndpoint);
        // The secret is not an input, so rotating it keeps the identifier. The result is "alpaca:"
        // followed by 16 hex digits.
        return "alpaca:" + HashIdentity("alpaca", apiKey, endpoint);
    }

    /// <summary>Creates a non-secret cache identity for resolved Alpaca credential material.</summary>
    /// <param name="options">Canonical venue credentials to compare independently of raw secret text.</param>
    /// <returns>A lowercase SHA-256 prefix so persisted and service-wide caches never store credential material.</returns>
    public static string ResolveAlpacaConnectionKey(LiveVenueConnectionOptions? options)
    {
        // A null options value hashes as defaults, which are paper ("demo"). Normalize throws
        // InvalidDataException for a simulation provider that has no simulation settings.
        var normalized = (options ?? new LiveVenueConnectionOptions()).Normalize();
        // Uses the same label and part order as the request overload, so equal values give equal
        // keys. Market-data endpoints and feed are inputs here, unlike in the trading key.
        return HashIdentity(
            "alpaca",
            normalized.ApiKey,
            normalized.ApiSecret,
            normalized.IsDemo ? "demo" : "live",
            NormalizeEndpoint(normalized.BaseUrl),
            NormalizeEndpoint(normalized.WebSocketUrl),
            NormalizeEndpoint(normalized.MarketDataBaseUrl),
            NormalizeEndpoint(normalized.MarketDataWebSocketUrl),
            normalized.MarketDataFeed?.Trim().ToLowerInvariant());
    }

    /// <summary>Creates a non-secret cache identity containing only Alpaca trading credential material.</summary>
    public static string ResolveAlpacaTradingConnectionKey(LiveVenueConnectionOptions? options)
    {
        var normalized = (options ?? new LiveVenueConnectionOptions()).Normalize();
        // The label keeps broker and plain trading keys apart even for identical credentials.
        // Connections that differ only in market-data settings share one trading key.
        return HashIdentity(
            normalized.ProviderId == TradingVenueIds.AlpacaBroker ? "alpaca-broker-trading" : "alpaca-trading",
            normalized.ApiKey, normalized.ApiSecret, normalized.IsDemo ? "demo" : "live",
            NormalizeEndpoint(normalized.BaseUrl), NormalizeEndpoint(normalized.WebSocketUrl));
    }

    /// <summary>Creates a non-secret cache identity for a small Alpaca connection request, including paper versus live.</summary>
    /// <param name="request">Incoming broker connect parameters (for example from the desktop client).</param>
    /// <returns>A lowercase SHA-256 prefix so service-wide caches never store credential material.</returns>
    public static string ResolveAlpacaConnectionKey(LiveBrokerConnectRequest request)
    {
        // Unlike the options overload, a null request throws instead of hashing defaults.
        ArgumentNullException.ThrowIfNull(request);
        return HashIdentity(
            "alpaca",
            request.ApiKey,
            request.ApiSecret,
            request.IsDemo ? "demo" : "live",
            NormalizeEndpoint(request.BaseUrl),
            NormalizeEndpoint(request.WebSocketUrl),
            NormalizeEndpoint(request.MarketDataBaseUrl),
            NormalizeEndpoint(request.MarketDataWebSocketUrl),
            request.MarketDataFeed?.Trim().ToLowerInvariant());
    }

    /// <summary>Creates a non-secret trading-service identity containing only Alpaca broker trading credential material.</summary>
    public static string ResolveAlpacaTradingConnectionKey(LiveBrokerConnectRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return HashIdentity(
            request.ProviderId == TradingVenueIds.AlpacaBroker ? "alpaca-broker-trading" : "alpaca-trading",
            request.ApiKey, request.ApiSecret, request.IsDemo ? "demo" : "live",
            NormalizeEndpoint(request.BaseUrl), NormalizeEndpoint(request.WebSocketUrl));
    }

    /// <summary>Creates a non-secret identity for one TWS/Gateway socket and durable account-key namespace.</summary>
    public static string ResolveInteractiveBrokersSocketKey(string? host, int? port, int? clientId) =>
        HashIdentity(
            "interactive-brokers-socket",
            (host ?? InteractiveBrokersConnectionTypes.LocalTwsHost).Trim().ToLowerInvariant(),
            (port ?? 7497).ToString(System.Globalization.CultureInfo.InvariantCulture),
            (clientId ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Resolves the account profile whose credentials and venue runtime are requested by trading and data operations.</summary>
    /// <param name="options">Connection values after defaults and venue targets are applied.</param>
    /// <returns>An account or gateway profile identifier.</returns>
    public static string ResolveProfileKey(LiveVenueConnectionOptions options)
    {
        var values = (options ?? new LiveVenueConnectionOptions()).Normalize();
        // Null unless the venue is cTrader and the cache account id is positive.
        var venueAccountId = NullableVenueId(values.ProviderId, values.CredentialCacheAccountId);
        if (!string.IsNullOrWhiteSpace(values.ProfileId))
        {
            var profileId = values.ProfileId.Trim();
            // An explicit profile id takes precedence over every credential fingerprint, with a
            // cTrader account id appended, e.g. "desk-a/account:42".
            return string.IsNullOrWhiteSpace(venueAccountId) ? profileId : profileId + PROFILE_ACCOUNT_SEPARATOR + venueAccountId;
        }

        // Rithmic and CQG keys cover only endpoint, system and user, so a new password or token
        // keeps the same key. Other venues hash their tokens and cookie, so refreshing any of them
        // yields a new key. BaseUrl is only trimmed here, not passed through NormalizeEndpoint.
        return values.ProviderId switch
        {
            var providerId when string.Equals(providerId, TradingVenueIds.Rithmic, StringComparison.Ordinal) =>
                ResolveRithmicLoginFingerprint(values.WebSocketUrl, values.SystemName, values.Username),
            var providerId when string.Equals(providerId, TradingVenueIds.Cqg, StringComparison.Ordinal) =>
                ResolveCqgLoginFingerprint(values.WebSocketUrl, values.Username),
            _ => HashIdentity(
                values.ProviderId, values.ClientId, values.ApiKey, values.AccessToken, values.RefreshToken,
                values.BaseUrl, values.SessionCookie, venueAccountId)
        };
    }

    /// <summary>Resolves the account profile whose credentials and venue runtime are requested by trading and data operations.</summary>
    public static string ResolveProfileKey(LiveBrokerConnectRequest request)
    {
        // The request is not normalized as a whole, so only the provider id is normalized here.
        // HashIdentity trims the other fields, so equal values give the same key as the options
        // overload.
        var providerId = TradingVenueIds.Normalize(request.ProviderId);
        var venueAccountId = NullableVenueId(providerId, request.CredentialCacheAccountId);
        if (!string.IsNullOrWhiteSpace(request.ProfileId))
        {
            var profileId = request.ProfileId.Trim();
            return string.IsNullOrWhiteSpace(venueAccountId) ? profileId : profileId + PROFILE_ACCOUNT_SEPARATOR + venueAccountId;
        }

        return providerId switch
        {
            var venue when string.Equals(venue, TradingVenueIds.Rithmic, StringComparison.Ordinal) =>
                ResolveRithmicLoginFingerprint(request.WebSocketUrl, request.SystemName, request.Username),
            var venue when string.Equals(venue, TradingVenueIds.Cqg, StringComparison.Ordinal) =>
                ResolveCqgLoginFingerprint(request.WebSocketUrl, request.Username),
            _ => HashIdentity(
                providerId, request.ClientId, request.ApiKey, request.AccessToken, request.RefreshToken,
                request.BaseUrl, request.SessionCookie, venueAccountId)
        };
    }

    /// <summary>Identifies a Rithmic endpoint, system and user without reusing one login session for another credential set.</summary>
    public static string ResolveRithmicLoginFingerprint(string? uri, string? systemName, string? user) =>
        HashIdentity(TradingVenueIds.Rithmic, NormalizeEndpoint(uri), systemName?.Trim(), user?.Trim().ToLowerInvariant());

    /// <summary>Identifies a CQG API endpoint and user without reusing one login session for another credential set.</summary>
    public static string ResolveCqgLoginFingerprint(string? uri, string? user) =>
        HashIdentity(TradingVenueIds.Cqg, NormalizeEndpoint(uri), user?.Trim().ToLowerInvariant());

    /// <summary>Returns the trimmed profile identifier used for cTrader account-local runtimes, or null.</summary>
    /// <param name="options">Canonical connection values including the profile identifier.</param>
    public static string? ResolveCTraderCredentialProfileId(LiveVenueConnectionOptions options)
    {
        var values = (options ?? new LiveVenueConnectionOptions()).Normalize();
        // A blank id yields null rather than an empty string. Unlike ResolveProfileKey, no cTrader
        // account suffix is added.
        return !string.IsNullOrWhiteSpace(values.ProfileId) ? values.ProfileId.Trim() : null;
    }

    /// <summary>Returns the trimmed profile identifier used for cTrader account-local runtimes, or null.</summary>
    /// <param name="request">Incoming broker request including the profile identifier.</param>
    public static string? ResolveCTraderCredentialProfileId(LiveBrokerConnectRequest request) =>
        !string.IsNullOrWhiteSpace(request.ProfileId) ? request.ProfileId.Trim() : null;

    private static string HashIdentity(params string?[] parts)
    {
        // Parts are trimmed and joined with U+001F. As a result, null, empty and blank parts hash
        // alike, and ("ab","c") differs from ("a","bc"). Part order and count belong to the key,
        // so ("a") and ("a", null) differ.
        var source = string.Join('\u001f', parts.Select(part => part?.Trim() ?? string.Empty));
        // Keeps the first 16 hex digits (8 of the 32 digest bytes) and lowercases them, so every
        // key is 16 characters of 0-9a-f. A digest starting 9F 03 gives a key starting "9f03".
        // Changing the length, case or hash makes every stored key unmatched.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..16].ToLowerInvariant();
    }

    private static string NormalizeEndpoint(string? endpoint)
    {
        // A blank endpoint becomes empty, which hashes the same as an absent part.
        if (string.IsNullOrWhiteSpace(endpoint)) return string.Empty;
        // Text that is not an absolute URI is lowercased whole, path included, after trailing
        // slashes are trimmed.
        if (!Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri)) return endpoint.Trim().TrimEnd('/').ToLowerInvariant();
        return new UriBuilder(uri) { Scheme = uri.Scheme.ToLowerInvariant(), Host = uri.IdnHost.ToLowerInvariant(), Query = string.Empty, Fragment = string.Empty }
            .Uri.AbsoluteUri.TrimEnd('/');
    }

    /// <summary>
    /// The provider comparison ignores case. Invariant formatting keeps the id text independent of
    /// culture, e.g. 42 gives "account:42".
    /// </summary>
    private static string? NullableVenueId(string provider, long? id) =>
        !string.Equals(provider, TradingVenueIds.CTrader, StringComparison.OrdinalIgnoreCase) || id is not > 0
            ? null : ACCOUNT_PREFIX + id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
