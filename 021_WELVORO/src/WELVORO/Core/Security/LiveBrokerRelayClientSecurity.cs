/*
 * Checks the addresses, bearer tokens, shared secrets and TLS trust used by broker relay clients.
 * WebSocket URLs are checked by ValidateWebSocketUri, and ValidateWebSocketConfiguration also
 * reads the token file and trust settings up front. HTTP callers first get a base URI from
 * ResolveHttpBaseUri, which may fall back to BrokerManager host and port, then pass that URI to
 * ApplyHttpAuthenticationHeaders. Each path routes through ResolveBearerToken and the loopback
 * test, so plaintext ws/http is accepted only toward loopback hosts. A shared secret header is
 * sent only to loopback hosts.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using WELVORO.Core.Configuration;

namespace WELVORO.Core.Security;

public static class LiveBrokerRelayClientSecurity
{
    /// <summary>
    /// Thrown from the URI check, the HTTP base resolution and token resolution whenever a non-TLS
    /// target is not loopback.
    /// </summary>
    public const string PlaintextRemoteRelayError =
        "Non-loopback broker relay endpoints must use wss:// with TLS authentication. Plaintext remote relay transport is prohibited.";

    public static bool IsLoopbackHost(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return IPAddress.TryParse(uri.Host.Trim('[', ']'), out IPAddress? ip) &&
               IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// Accepts https as well as wss, so the same test serves both WebSocket URIs and the HTTP base
    /// URIs built below.
    /// </summary>
    public static bool IsTlsScheme(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        return string.Equals(uri.Scheme, Uri.UriSchemeWss, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the URI and requires a token path for wss without touching the file system, so it can
    /// run before files exist.
    /// </summary>
    public static Uri ValidateWebSocketConfigurationShape(LiveBrokerRelayConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        Uri relayUri = ValidateWebSocketUri(configuration.WebSocketUrl);
        if (IsTlsScheme(relayUri) && string.IsNullOrWhiteSpace(configuration.AccessTokenFilePath))
        {
            throw new InvalidOperationException(
                "Remote broker relay configuration requires an access token file path.");
        }

        return relayUri;
    }

    /// <summary>
    /// Reads the token file and builds the trust policy only to make missing or invalid files fail
    /// here instead of at connect time; both results are discarded. On plaintext loopback a token
    /// path is optional but still read when given.
    /// </summary>
    public static Uri ValidateWebSocketConfiguration(LiveBrokerRelayConfiguration configuration)
    {
        Uri relayUri = ValidateWebSocketConfigurationShape(configuration);
        if (IsTlsScheme(relayUri))
        {
            BearerTokenFile.Read(configuration.AccessTokenFilePath!, nameof(configuration.AccessTokenFilePath));
            _ = CreateTrustPolicyOrNull(configuration);
            return relayUri;
        }

        if (!string.IsNullOrWhiteSpace(configuration.AccessTokenFilePath))
        {
            BearerTokenFile.Read(configuration.AccessTokenFilePath, nameof(configuration.AccessTokenFilePath));
        }

        return relayUri;
    }

    public static Uri ValidateWebSocketUri(string? rawWebSocketUrl)
    {
        if (string.IsNullOrWhiteSpace(rawWebSocketUrl))
        {
            throw new InvalidOperationException(
                "Broker relay WebSocketUrl must be configured.");
        }

        if (!Uri.TryCreate(rawWebSocketUrl.Trim(), UriKind.Absolute, out Uri? relayUri))
        {
            throw new InvalidOperationException(
                "Broker relay WebSocketUrl must be an absolute URI with a host and without credentials, path, query, or fragment.");
        }

        if (string.IsNullOrWhiteSpace(relayUri.Host) ||
            !string.IsNullOrEmpty(relayUri.UserInfo) ||
            !string.IsNullOrEmpty(relayUri.Query) ||
            !string.IsNullOrEmpty(relayUri.Fragment) ||
            (!string.IsNullOrWhiteSpace(relayUri.AbsolutePath) &&
             !string.Equals(relayUri.AbsolutePath, "/", StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "Broker relay WebSocketUrl must be an absolute URI with a host and without credentials, path, query, or fragment.");
        }

        bool isPlaintextScheme = string.Equals(relayUri.Scheme, Uri.UriSchemeWs, StringComparison.OrdinalIgnoreCase);
        bool isTlsScheme = string.Equals(relayUri.Scheme, Uri.UriSchemeWss, StringComparison.OrdinalIgnoreCase);
        if (!isPlaintextScheme && !isTlsScheme)
        {
            throw new InvalidOperationException(
                "Broker relay WebSocketUrl must use ws:// or wss://.");
        }

        if (isPlaintextScheme && !IsLoopbackHost(relayUri))
        {
            throw new InvalidOperationException(PlaintextRemoteRelayError);
        }

        return relayUri;
    }

    public static Uri ResolveHttpBaseUri(
        LiveBrokerRelayConfiguration relay,
        BrokerManagerConfiguration? brokerManagerFallback = null)
    {
        ArgumentNullException.ThrowIfNull(relay);

        Uri configuredRelayUri;

        if (!string.IsNullOrWhiteSpace(relay.WebSocketUrl))
        {
            if (!Uri.TryCreate(relay.WebSocketUrl.Trim(), UriKind.Absolute, out Uri? parsedRelayUri) ||
                string.IsNullOrWhiteSpace(parsedRelayUri.Host))
            {
                throw new InvalidOperationException(
                    "Configured broker relay base target must contain scheme, optional host, optional port only, without credentials, path, query, or fragment.");
            }

            configuredRelayUri = parsedRelayUri;
            string configuredScheme = configuredRelayUri.Scheme;
            // Plain == is enough here because Uri lowercases its Scheme.
            bool isSupportedScheme = configuredScheme == Uri.UriSchemeHttp ||
                configuredScheme == Uri.UriSchemeWs ||
                configuredScheme == Uri.UriSchemeWss ||
                configuredScheme == Uri.UriSchemeHttps;
            if (!isSupportedScheme)
            {
                throw new InvalidOperationException(
                    "Configured broker relay base target must contain scheme, optional host, optional port only, without credentials, path, query, or fragment.");
            }

            if (!string.IsNullOrEmpty(configuredRelayUri.UserInfo) ||
                !string.IsNullOrEmpty(configuredRelayUri.Query) ||
                !string.IsNullOrEmpty(configuredRelayUri.Fragment))
            {
                throw new InvalidOperationException(
                    "Configured broker relay base target must contain scheme, optional host, optional port only, without credentials, path, query, or fragment.");
            }
        }
        else
        {
            // With no WebSocketUrl, the host and port come from the BrokerManager configuration,
            // which must then be supplied.
            if (brokerManagerFallback is null)
            {
                throw new InvalidOperationException(
                    "Remote follower relay without WebSocketUrl requires an explicit BrokerManager target for host and port fallback.");
            }

            int fallbackPort = brokerManagerFallback.HttpPort;
            if (fallbackPort is < 1 or > 65_535)
            {
                throw new InvalidOperationException(
                    "Configured broker relay base target must contain scheme, optional host, optional port only, without credentials, path, query, or fragment.");
            }

            // Follower mode forces https, so a follower fallback never produces a plaintext base
            // URI.
            bool isFollowerRelay = string.Equals(
                brokerManagerFallback.Security?.Mode?.Trim(),
                BrokerManagerRemoteSecurityDefaults.FollowerMode,
                StringComparison.OrdinalIgnoreCase);

            string scheme = isFollowerRelay ?
                Uri.UriSchemeHttps :
                Uri.UriSchemeHttp;

            string fallbackHost = ResolveFallbackHost(brokerManagerFallback, isFollowerRelay);
            try
            {
                // An unparseable host from the fallback makes UriBuilder throw, which is rethrown
                // with the common shape message.
                configuredRelayUri = new UriBuilder(scheme, fallbackHost, brokerManagerFallback.HttpPort).Uri;
            }
            catch (UriFormatException exception)
            {
                throw new InvalidOperationException(
                    "Configured broker relay base target must contain scheme, optional host, optional port only, without credentials, path, query, or fragment.",
                    exception);
            }
        }

        // Applies to both branches, so a configured http/ws URL and a non-follower fallback must
        // both be loopback.
        bool isTls = IsTlsScheme(configuredRelayUri);
        if (!isTls && !IsLoopbackHost(configuredRelayUri))
        {
            throw new InvalidOperationException(PlaintextRemoteRelayError);
        }

        return new UriBuilder(
            isTls ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
            configuredRelayUri.Host,
            configuredRelayUri.Port).Uri;
    }

    private static string ResolveFallbackHost(BrokerManagerConfiguration brokerManagerConfiguration, bool isFollowerRelay)
    {
        string configuredBindAddress = brokerManagerConfiguration.BindAddress?.Trim() ?? "127.0.0.1";
        bool useAllowedHost = isFollowerRelay;
        if (useAllowedHost)
        {
            useAllowedHost = configuredBindAddress == "0.0.0.0" ||
                configuredBindAddress == "::" ||
                configuredBindAddress == "*" ||
                configuredBindAddress == "+";
        }

        if (useAllowedHost)
        {
            string? endpointHost = brokerManagerConfiguration.Security?.AllowedHosts?
                .FirstOrDefault(static candidate => !string.IsNullOrWhiteSpace(candidate))?.Trim();
            if (!string.IsNullOrWhiteSpace(endpointHost))
            {
                return NormalizeSafeEndpointHost(endpointHost);
            }
        }

        return configuredBindAddress;
    }

    internal static string NormalizeSafeEndpointHost(string host)
    {
        if (Uri.TryCreate("https://" + host, UriKind.Absolute, out Uri? parsedHost) &&
            !string.IsNullOrWhiteSpace(parsedHost.Host))
        {
            return parsedHost.Host.Trim('[', ']');
        }

        return host;
    }

    /// <summary>
    /// Tokens are tried in a fixed order. The relay's own token file comes first and is refused for
    /// remote plaintext targets. The BrokerManager token file is consulted only when the relay has
    /// no WebSocketUrl, that is, the fallback case. When neither is found, a TLS target throws and
    /// a plaintext target yields null.
    /// </summary>
    public static string? ResolveBearerToken(
        LiveBrokerRelayConfiguration relay,
        Uri targetUri,
        BrokerManagerConfiguration? brokerManagerFallback = null)
    {
        ArgumentNullException.ThrowIfNull(relay);
        ArgumentNullException.ThrowIfNull(targetUri);

        if (!string.IsNullOrWhiteSpace(relay.AccessTokenFilePath))
        {
            if (!IsTlsScheme(targetUri) && !IsLoopbackHost(targetUri))
            {
                throw new InvalidOperationException(PlaintextRemoteRelayError);
            }

            return BearerTokenFile.Read(relay.AccessTokenFilePath, nameof(relay.AccessTokenFilePath));
        }

        if (string.IsNullOrWhiteSpace(relay.WebSocketUrl))
        {
            BrokerManagerSecurityConfiguration? security = brokerManagerFallback?.Security;

            if (security is not null && !string.IsNullOrWhiteSpace(security.AccessTokenFilePath))
            {
                return BearerTokenFile.Read(security.AccessTokenFilePath, "BrokerManager.Security.AccessTokenFilePath");
            }
        }

        if (IsTlsScheme(targetUri))
        {
            throw new InvalidOperationException(
                "Remote broker relay configuration requires an access token file path.");
        }

        return null;
    }

    /// <summary>
    /// Names of the relay properties are passed along so errors can point at the offending setting.
    /// </summary>
    public static TlsClientTrustPolicy? CreateTrustPolicyOrNull(LiveBrokerRelayConfiguration relay)
    {
        ArgumentNullException.ThrowIfNull(relay);
        return TlsClientTrustPolicy.CreateOrNull(
            relay.CaCertificatePath,
            nameof(relay.CaCertificatePath),
            relay.CertificateThumbprint,
            nameof(relay.CertificateThumbprint));
    }

    /// <summary>
    /// No BrokerManager fallback is passed, so only the relay's token file is used, and a wss URI
    /// without one throws.
    /// </summary>
    public static void ConfigureWebSocketOptions(
        ClientWebSocketOptions options,
        LiveBrokerRelayConfiguration relay,
        Uri relayUri)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(relay);
        ArgumentNullException.ThrowIfNull(relayUri);

        string? bearerToken = ResolveBearerToken(relay, relayUri);
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            options.SetRequestHeader("Authorization", $"Bearer {bearerToken}");
        }

        // The secret header is set only for loopback hosts, so it is never sent to a remote relay
        // even over TLS.
        string? sharedSecret = relay.SharedSecret?.Trim();
        if (!string.IsNullOrEmpty(sharedSecret) && IsLoopbackHost(relayUri))
        {
            options.SetRequestHeader(LiveBroker.LiveBrokerProtocol.SharedSecretHeader, sharedSecret);
        }

        // The custom certificate callback is installed only for TLS URIs and only when a trust
        // policy is configured; otherwise default validation applies.
        if (IsTlsScheme(relayUri))
        {
            TlsClientTrustPolicy? trustPolicy = CreateTrustPolicyOrNull(relay);
            if (trustPolicy is not null)
            {
                options.RemoteCertificateValidationCallback = trustPolicy.CreateValidationCallback();
            }
        }
    }

    public static void ApplyHttpAuthenticationHeaders(
        HttpRequestMessage request,
        LiveBrokerRelayConfiguration relay,
        Uri baseUri,
        BrokerManagerConfiguration? brokerManagerFallback = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(relay);

        string? bearerToken = null;
        ArgumentNullException.ThrowIfNull(baseUri);
        bearerToken = ResolveBearerToken(relay, baseUri, brokerManagerFallback);

        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
        }

        // A blank relay secret falls back to the BrokerManager secret. The header is still added
        // only for a loopback base URI.
        string? sharedSecret = relay.SharedSecret;
        if (string.IsNullOrWhiteSpace(sharedSecret) && brokerManagerFallback is not null)
        {
            sharedSecret = brokerManagerFallback.SharedSecret;
        }

        if (!string.IsNullOrWhiteSpace(sharedSecret) && IsLoopbackHost(baseUri))
        {
            request.Headers.TryAddWithoutValidation(LiveBroker.LiveBrokerProtocol.SharedSecretHeader, sharedSecret.Trim());
        }
    }

    /// <summary>
    /// Redirects, proxies and cookies are disabled and only TLS 1.2 or 1.3 is allowed. A null
    /// relay, or one without trust settings, keeps default certificate validation.
    /// </summary>
    public static SocketsHttpHandler CreateHttpMessageHandler(
        LiveBrokerRelayConfiguration? relay)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false
        };
        handler.SslOptions.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
            System.Security.Authentication.SslProtocols.Tls13;
        if (relay is not null)
        {
            TlsClientTrustPolicy? trustPolicy = CreateTrustPolicyOrNull(relay);
            if (trustPolicy is not null)
            {
                handler.SslOptions.RemoteCertificateValidationCallback = trustPolicy.CreateValidationCallback();
            }
        }

        return handler;
    }
}
