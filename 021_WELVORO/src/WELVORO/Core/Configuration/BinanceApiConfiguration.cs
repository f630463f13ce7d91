/*
 * Holds Binance futures credentials and endpoint settings, and turns them into checked REST and
 * websocket URLs. ResolveWebSocketUrl first calls ResolveBaseUrl and maps that result back to a
 * profile with ProfileFromBaseUrl, so the websocket check follows whatever REST endpoint was
 * chosen. Arguments passed to the resolvers take precedence over the BaseUrl, WebSocketUrl and
 * IsDemo properties. A URL outside the accepted endpoints, or a demo flag that disagrees with the
 * URL, raises ArgumentException instead of falling back to a default.
 */
namespace WELVORO.Core.Configuration;

/// <summary>
/// Configuration for Binance Futures REST and WebSocket APIs.
/// </summary>
public sealed class BinanceApiConfiguration
{
    public string? ApiKey { get; set; }
    public string? ApiSecret { get; set; }

    /// <summary>Profile: "demo", "paper", or "live". Used by ResolveBaseUrl when demo mode is off.</summary>
    public string Profile { get; set; } = "paper";
    public bool IsDemo { get; set; } = true;
    public string? BaseUrl { get; set; }
    public string? WebSocketUrl { get; set; }
    public string AccountCurrency { get; set; } = "USDT";

    /// <summary>
    /// Checks only that both credentials are non-blank; the profile and URLs are not checked here.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(ApiSecret);

    // ── Profile helpers ──

    /// <summary>Normalizes any profile string to "demo", "paper", or "live".</summary>
    public static string NormalizeProfile(string? profile)
    {
        // Null input stays null and falls to the default arm, so null, blank and unknown values
        // all throw, while " LIVE " becomes "live".
        var normalized = profile?.Trim().ToLowerInvariant();
        return normalized switch
        {
            "demo" => "demo",
            "paper" => "paper",
            "live" => "live",
            _ => throw new ArgumentException(
                "Binance profile must be demo, paper, or live.")
        };
    }

    /// <summary>Derives a profile ("demo", "paper", or "live") from a Binance API base URL.</summary>
    public static string ProfileFromBaseUrl(string baseUrl)
    {
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            var host = uri.Host.ToLowerInvariant();
            if (uri.Scheme == Uri.UriSchemeHttps &&
                uri.IsDefaultPort &&
                uri.AbsolutePath == "/" &&
                string.IsNullOrEmpty(uri.Query) &&
                string.IsNullOrEmpty(uri.Fragment) &&
                string.IsNullOrEmpty(uri.UserInfo))
            {
                if (host == "demo-fapi.binance.com")
                    return "demo";

                if (host == "testnet.binance.vision")
                    return "paper";

                if (host == "fapi.binance.com")
                    return "live";

                // Only well-formed bare HTTPS origins on another host get this host-specific
                // message; every other rejected input gets the general message below.
                throw new ArgumentException(
                    "binance_api.base_url host must be testnet.binance.vision, demo-fapi.binance.com, or fapi.binance.com.",
                    nameof(baseUrl));
            }
        }

        throw new ArgumentException(
            "binance_api.base_url must be exactly https://testnet.binance.vision, https://demo-fapi.binance.com, or https://fapi.binance.com.",
            nameof(baseUrl));
    }

    /// <summary>
    /// Resolves the REST base URL using explicit overrides when provided, otherwise falling back
    /// to the configured base URL or the default URL of the selected profile.
    /// </summary>
    public string ResolveBaseUrl(bool? isDemoOverride = null, string? baseUrlOverride = null)
    {
        var resolvedBaseUrl = string.IsNullOrWhiteSpace(baseUrlOverride)
            ? BaseUrl
            : baseUrlOverride;

        if (!string.IsNullOrWhiteSpace(resolvedBaseUrl))
        {
            var configuredProfile = ProfileFromBaseUrl(resolvedBaseUrl.Trim());
            // Only the demo versus non-demo split is compared, so a testnet URL with IsDemo false
            // passes even when Profile says "live": a configured URL wins over Profile.
            var isDemo = isDemoOverride ?? IsDemo;

            if (isDemo != (configuredProfile == "demo"))
                throw new ArgumentException(
                    "Configured Binance base URL profile does not match requested profile.");

            return resolvedBaseUrl.Trim().TrimEnd('/');
        }

        // With no URL configured, IsDemo true (the default) selects demo whatever Profile says;
        // with demo off, Profile decides, so the default "paper" gives the testnet URL.
        var desiredProfile = (isDemoOverride ?? IsDemo)
            ? "demo"
            : NormalizeProfile(Profile);

        // Reached when demo mode is explicitly off but Profile still normalizes to "demo".
        if (isDemoOverride == false && desiredProfile == "demo")
            throw new ArgumentException(
                "Binance profile 'demo' does not match requested non-demo mode.");

        return desiredProfile == "demo"
            ? "https://demo-fapi.binance.com"
            : desiredProfile == "paper"
                ? "https://testnet.binance.vision"
                : "https://fapi.binance.com";
    }

    /// <summary>
    /// Resolves the websocket URL using explicit overrides when provided, otherwise falling back
    /// to the configured websocket URL or the default URL of the resolved profile.
    /// </summary>
    public string ResolveWebSocketUrl(
        bool? isDemoOverride = null,
        string? webSocketUrlOverride = null,
        string? baseUrlOverride = null)
    {
        // Any error in the base URL or its demo flag surfaces here first, before the websocket URL
        // is examined.
        var profile = ProfileFromBaseUrl(ResolveBaseUrl(isDemoOverride, baseUrlOverride));

        var resolvedWsUrl = !string.IsNullOrWhiteSpace(webSocketUrlOverride)
            ? webSocketUrlOverride
            : WebSocketUrl;

        var expectedWsUrl = profile == "live"
            ? "wss://ws-fapi.binance.com/ws-fapi/v1"
            : profile == "demo"
                ? "wss://demo-ws-fapi.binance.com/ws-fapi/v1"
                : "wss://testnet.binance.vision/ws-fapi/v1";

        // A blank websocket setting means the default endpoint of the resolved profile.
        if (string.IsNullOrWhiteSpace(resolvedWsUrl))
            return expectedWsUrl;

        if (!Uri.TryCreate(resolvedWsUrl.Trim(), UriKind.Absolute, out var wsUri))
        {
            throw new ArgumentException(
                "Binance websocket_url must be an absolute URL.");
        }

        // Ports 443 and 9443 are both accepted; a wss URL with no port reports 443.
        var hostOk = profile == "live"
            ? wsUri.Host == "ws-fapi.binance.com" && (wsUri.Port is 443 or 9443)
            : profile == "demo"
                ? wsUri.Host == "demo-ws-fapi.binance.com" && (wsUri.Port is 443 or 9443)
                : wsUri.Host == "testnet.binance.vision" && (wsUri.Port is 443 or 9443);

        if (!hostOk ||
            wsUri.Scheme != Uri.UriSchemeWss ||
            wsUri.AbsolutePath != "/ws-fapi/v1" ||
            !string.IsNullOrEmpty(wsUri.Query) ||
            !string.IsNullOrEmpty(wsUri.Fragment) ||
            !string.IsNullOrEmpty(wsUri.UserInfo))
        {
            throw new ArgumentException(
                "Binance websocket_url must match the websocket endpoint of the selected profile.");
        }

        // The trimmed input is returned rather than expectedWsUrl, so an accepted ":9443" port is
        // kept.
        return resolvedWsUrl.Trim().TrimEnd('/');
    }
}
