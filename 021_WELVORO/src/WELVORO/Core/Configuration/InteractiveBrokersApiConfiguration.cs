/*
 * Holds the Interactive Brokers connection settings and turns them into checked endpoint
 * addresses. Each resolver takes an optional demo flag, falling back to IsDemo, and picks the
 * matching demo or live address, or else the shared one. An explicitly set WebSocket or login
 * address is validated and returned as is; otherwise it is derived from the resolved base address.
 * ValidateProxyUri throws on any address it rejects, so the resolvers and IsValid can throw rather
 * than return.
 */
namespace WELVORO.Core.Configuration;

using System.Net;

public sealed class InteractiveBrokersApiConfiguration
{
    public string ConnectionType { get; set; } = InteractiveBrokersConnectionTypes.WebApi;
    public string TwsHost { get; set; } = "127.0.0.1";
    public int TwsPort { get; set; } = 7497;
    public int TwsClientId { get; set; } = 1;
    public int TwsConnectTimeoutSeconds { get; set; } = 15;
    public bool ConfirmPaperStopOrderDisclosure { get; set; }
    public bool ConfirmOrdersWithoutMarketData { get; set; }
    public bool ResizeProtectionAfterOutsideTrade { get; set; }
    public string? TwsApiAssemblyPath { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string? LiveBaseUrl { get; set; }
    public string? DemoBaseUrl { get; set; }
    public string? WebSocketUrl { get; set; }
    public string? LiveWebSocketUrl { get; set; }
    public string? DemoWebSocketUrl { get; set; }
    public string? GatewayLoginUrl { get; set; }
    public string? LiveGatewayLoginUrl { get; set; }
    public string? DemoGatewayLoginUrl { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public bool IsDemo { get; set; } = true;
    public string? AccessToken { get; set; }
    public string? SessionCookie { get; set; }
    public string? CsrfToken { get; set; }
    public bool AllowInsecureTls { get; set; }

    public string ResolveBaseUrl(bool? isDemoOverride = null)
    {
        var effectiveIsDemo = isDemoOverride ?? IsDemo;
        // `??` skips only null, so a demo or live address set to an empty string hides BaseUrl,
        // and the method then returns empty.
        var configuredUrl = effectiveIsDemo ? DemoBaseUrl ?? BaseUrl : LiveBaseUrl ?? BaseUrl;
        var proxyUrl = configuredUrl?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(proxyUrl))
        {
            return string.Empty;
        }

        var proxyUri = ValidateProxyUri(proxyUrl, [Uri.UriSchemeHttp, Uri.UriSchemeHttps], "Interactive Brokers proxy URL");
        // Turning off TLS checks is refused for any non-loopback proxy, even one using https.
        if (AllowInsecureTls && !IsLoopback(proxyUri))
        {
            throw new InvalidOperationException(
                "Interactive Brokers insecure TLS is only allowed for a loopback proxy URL.");
        }

        // The trimmed input text is returned, not the parsed Uri's normalized form.
        return proxyUrl;
    }

    public string? ResolveWebSocketUrl(bool? isDemoOverride = null)
    {
        var effectiveIsDemo = isDemoOverride ?? IsDemo;
        var proxyUrl = effectiveIsDemo ? DemoWebSocketUrl ?? WebSocketUrl : LiveWebSocketUrl ?? WebSocketUrl;
        if (!string.IsNullOrWhiteSpace(proxyUrl))
        {
            var normalized = proxyUrl.Trim();
            // An explicit WebSocket address must be ws or wss, with plain ws allowed only on
            // loopback.
            ValidateProxyUri(normalized, [Uri.UriSchemeWs, Uri.UriSchemeWss], "Interactive Brokers WebSocket proxy URL");
            return normalized;
        }

        // The resolved demo flag is passed on, so an override also picks which base address is
        // used.
        var baseUrl = ResolveBaseUrl(effectiveIsDemo);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
        {
            return null;
        }

        // The scheme follows the base address: https becomes wss, and anything else becomes ws.
        var builder = new UriBuilder(baseUri)
        {
            Scheme = string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? Uri.UriSchemeWss
                : Uri.UriSchemeWs,
        };
        builder.Path = builder.Path.TrimEnd('/') + "/v1/api/ws";
        return builder.Uri.ToString().TrimEnd('/');
    }

    public string ResolveGatewayLoginUrl(bool? isDemoOverride = null)
    {
        var effectiveIsDemo = isDemoOverride ?? IsDemo;
        var loginUrl = effectiveIsDemo ? DemoGatewayLoginUrl ?? GatewayLoginUrl : LiveGatewayLoginUrl ?? GatewayLoginUrl;
        if (!string.IsNullOrWhiteSpace(loginUrl))
        {
            var normalized = loginUrl.Trim();
            ValidateProxyUri(normalized, [Uri.UriSchemeHttp, Uri.UriSchemeHttps], "Interactive Brokers Gateway login URL");
            return normalized;
        }

        var baseUrl = ResolveBaseUrl(effectiveIsDemo);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return string.Empty;
        }

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }

        return new UriBuilder(uri)
        {
            Path = "/login",
            Query = string.Empty,
            Fragment = string.Empty,
        }.Uri.ToString()
            .TrimEnd('/');
    }

    /// <summary>
    /// In Web API mode a malformed base address makes this property throw instead of returning
    /// false, because ResolveBaseUrl validates what it returns.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(AccountCode) &&
        (InteractiveBrokersConnectionTypes.IsTws(ConnectionType)
            ? InteractiveBrokersConnectionTypes.IsValidSocket(TwsHost, TwsPort, TwsClientId, TwsConnectTimeoutSeconds)
            : !string.IsNullOrWhiteSpace(ResolveBaseUrl()));

    /// <summary>
    /// A value is rejected if it is not absolute, has no host, uses a scheme outside the allowed
    /// list, or carries user information.
    /// </summary>
    private static Uri ValidateProxyUri(string value, IReadOnlyCollection<string> allowedSchemes, string label)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !allowedSchemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"{label} is not a valid absolute URI: {value}. Allowed: {string.Join('/', allowedSchemes).ToUpperInvariant()}");
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidOperationException(label + " must not contain user information.");
        }

        // Uri reports the scheme in lowercase, so this exact comparison also catches an input
        // written as HTTP.
        var isInsecure = uri.Scheme is "http" or "ws";
        if (isInsecure && !IsLoopback(uri))
        {
            throw new InvalidOperationException(label + " must use a secure scheme unless it targets a loopback address.");
        }

        return uri;
    }

    /// <summary>
    /// The IP parse is a second check that catches literal loopback addresses such as 127.0.0.2.
    /// </summary>
    private static bool IsLoopback(Uri uri) =>
        uri.IsLoopback || IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
}
