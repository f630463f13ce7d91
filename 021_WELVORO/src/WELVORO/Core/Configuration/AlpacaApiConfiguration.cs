using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Engine.Native;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Core.Configuration
{
    /// <summary>
    /// Configuration for the Alpaca API connection.
    /// </summary>
    public sealed class AlpacaApiConfiguration
    {
        private const string CryptoProviderId = "alpaca-crypto";

        /// <summary>
        /// The default stock stream host, used only when no stock stream override applies.
        /// </summary>
        private const string StockMarketDataStreamBaseUrl = "wss://stream.data.alpaca.markets";

        private static readonly string[] HttpSchemes = { Uri.UriSchemeHttp, Uri.UriSchemeHttps };

        private static readonly string[] WebSocketSchemes = { Uri.UriSchemeWs, Uri.UriSchemeWss };

        /// <summary>
        /// Order matters: the first suffix a path ends with decides the rewrite.
        /// </summary>
        private static readonly string[] StreamVersionSuffixes = { "/v2", "/v1beta1" };

        /// <summary>
        /// Ordinal and lowercase, so lookups must lowercase first, as every caller here does.
        /// </summary>
        private static readonly HashSet<string> SupportedMarketDataFeeds = new(StringComparer.Ordinal)
        {
            "iex",
            "sip",
            "otc",
            "boats",
            "delayed_sip",
            "overnight",
            AlpacaMarketDataFeed.Crypto,
        };

        /// <summary>Alpaca API key ID.</summary>
        public string ApiKey { get; set; } = null!;

        /// <summary>Alpaca API secret key.</summary>
        public string ApiSecret { get; set; } = null!;

        /// <summary>
        /// Selects Alpaca's dedicated crypto market-data endpoint instead of stock market data.
        /// </summary>
        public bool UseCrypto { get; set; } = false;

        /// <summary>
        /// Refreshes bracket exits after a trade on the symbol arrives from another client.
        /// Leave disabled when external trades are intentional.
        /// </summary>
        public bool ResizeProtectionAfterOutsideTrade { get; set; } = false;

        /// <summary>
        /// Returns a copy of this configuration for the given provider; the crypto
        /// provider switches the copy into crypto mode.
        /// </summary>
        public AlpacaApiConfiguration ForVenue(string providerId)
        {
            // MemberwiseClone makes a shallow copy. Every field is a string or a bool, so setting
            // properties on the copy never changes this instance.
            var venue = (AlpacaApiConfiguration)MemberwiseClone();
            // Only "alpaca-crypto", compared case-insensitively, turns crypto mode on. Any other
            // id, including null, turns it off, even when this instance had UseCrypto set.
            venue.UseCrypto = string.Equals(providerId, CryptoProviderId, StringComparison.OrdinalIgnoreCase);
            return venue;
        }

        public const string LiveTradingBaseUrlValue = "https://api.alpaca.markets";
        public const string PaperTradingBaseUrlValue = "https://paper-api.alpaca.markets";

        /// <summary>Base URL for live trading API.</summary>
        public string LiveTradingBaseUrl { get; set; } = LiveTradingBaseUrlValue;

        /// <summary>Paper-trading REST URL unambiguously beginning with paper-api.</summary>
        public string PaperTradingBaseUrl { get; set; } = PaperTradingBaseUrlValue;

        /// <summary>Override for the trade-update stream, useful for private proxies and tests.</summary>
        public string? LiveTradingWebSocketUrl { get; set; }

        /// <summary>Paper-trading trade-update stream override.</summary>
        public string? PaperTradingWebSocketUrl { get; set; }

        /// <summary>Base URL for market data v2 REST and WebSocket endpoints.</summary>
        public string MarketDataBaseUrl { get; set; } = Alpaca.MarketDataUrl;

        /// <summary>Live stock-market-data WebSocket override.</summary>
        public string? LiveMarketDataWebSocketUrl { get; set; }

        /// <summary>Paper stock-market-data WebSocket override.</summary>
        public string? PaperMarketDataWebSocketUrl { get; set; }

        /// <summary>
        /// Default stock market-data feed (e.g. "iex", "sip").
        /// Advanced values include "otc", "boats", "delayed_sip", and "overnight".
        /// Use <see cref="ResolveMarketDataFeed"/> for strict validation at call-sites.
        /// </summary>
        public string DefaultMarketDataFeed { get; set; } = "iex";

        /// <summary>
        /// When true, historical bar queries are sent as a single symbols= request instead
        /// of symbol= plus data_feed= pairs.
        /// </summary>
        public bool ExactHistoricalSymbols { get; set; } = false;

        /// <summary>
        /// True when the account has an active Alpaca Market Data Plus subscription
        /// (SIP feed). Default false so accounts without the paid plan keep working
        /// on the free IEX path.
        /// </summary>
        public bool HasSipMarketDataEntitlement { get; set; } = false;

        /// <summary>
        /// True when extended-hours quoting / trading is enabled for the account's
        /// sessions. Defaults to true; flip off for accounts that should never trade
        /// before the regular session open.
        /// </summary>
        public bool EnableExtendedHours { get; set; } = true;

        /// <summary>
        /// Resolve the trading base URL, applying environment override precedence.
        /// <paramref name="isDemoOverride"/> selects paper-api when true.
        /// The explicit URL override wins over both.
        /// </summary>
        public string ResolveTradingBaseUrl(
            bool? isDemoOverride = null,
            string? baseUrlOverride = null)
        {
            // Both null and true select paper. Only an explicit false selects live.
            var resolved = string.IsNullOrWhiteSpace(baseUrlOverride)
                ? isDemoOverride != false
                    ? PaperTradingBaseUrl
                    : LiveTradingBaseUrl
                : baseUrlOverride;
            return RequireSecureTradingBaseUrl(resolved, HttpSchemes, "Alpaca trading base URL").TrimEnd('/');
        }

        /// <summary>
        /// Precedence is the per-call override, then the paper or live stream setting, then a URL
        /// derived from the paper or live trading base URL.
        /// </summary>
        public string ResolveTradingWebSocketUrl(
            bool? isDemoOverride = null,
            string? webSocketUrlOverride = null)
        {
            string? configured = string.IsNullOrWhiteSpace(webSocketUrlOverride)
                ? isDemoOverride != false ? PaperTradingWebSocketUrl : LiveTradingWebSocketUrl
                : webSocketUrlOverride;
            // The derived URL uses the configured trading base only, never a per-call trading base
            // override.
            return !string.IsNullOrWhiteSpace(configured)
                ? RequireSecureTradingBaseUrl(configured, WebSocketSchemes, "Alpaca trade stream URL")
                : BuildWebSocketUrl(ResolveTradingBaseUrl(isDemoOverride), AlpacaConstants.StreamPath);
        }

        /// <summary>
        /// Resolve the market-data base URL. An explicit override wins over the
        /// configured endpoint.
        /// </summary>
        public string ResolveMarketDataBaseUrl(string? baseUrlOverride = null)
            => RequireSecureTradingBaseUrl(
                    string.IsNullOrWhiteSpace(baseUrlOverride) ? MarketDataBaseUrl : baseUrlOverride,
                    HttpSchemes,
                    "Alpaca market-data base URL")
                .TrimEnd('/');

        /// <summary>
        /// Canonical form for Alpaca data routing and watchlist identity.
        /// A trailing /v2 is treated as syntax, not a second market-data endpoint.
        /// </summary>
        public static string NormalizeMarketDataBaseUrl(string baseUrl)
        {
            var uri = new Uri(RequireSecureTradingBaseUrl(baseUrl, HttpSchemes, "Alpaca market-data base URL"), UriKind.Absolute);
            var path = uri.AbsolutePath.TrimEnd('/');
            // Only one trailing "/v2" is removed, so "/v2/v2" keeps one "/v2".
            if (path.EndsWith("/v2", StringComparison.OrdinalIgnoreCase))
                path = path[..^3].TrimEnd('/');
            return uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant() + path + uri.Query;
        }

        /// <summary>
        /// Resolve and validate the effective market-data feed.
        /// In crypto mode only Alpaca's crypto feed is accepted.
        /// Unknown values throw instead of silently falling back to an unentitled feed.
        /// </summary>
        public string ResolveMarketDataFeed(
            bool? isDemoOverride = null,
            string? marketDataFeedOverride = null)
        {
            if (UseCrypto)
            {
                // Crypto mode ignores DefaultMarketDataFeed. The override is matched trimmed and
                // case-insensitively.
                if (string.IsNullOrWhiteSpace(marketDataFeedOverride) ||
                    string.Equals(marketDataFeedOverride.Trim(), AlpacaMarketDataFeed.Crypto, StringComparison.OrdinalIgnoreCase))
                    return AlpacaMarketDataFeed.Crypto;
                throw new ArgumentException(
                    "Crypto market data only supports Alpaca's crypto feed; clear the feed override or disable crypto mode.",
                    nameof(marketDataFeedOverride));
            }

            // DefaultMarketDataFeed is validated the same way as an override, so a bad default
            // makes every call throw.
            var requested = string.IsNullOrWhiteSpace(marketDataFeedOverride)
                ? DefaultMarketDataFeed
                : marketDataFeedOverride;

            // Trims and lowercases, so " SIP " yields "sip".
            var normalized = NormalizeMarketDataFeed(requested);
            // The crypto feed passes normalization because it is in the supported set, so it has
            // to be rejected here outside crypto mode.
            if (normalized == AlpacaMarketDataFeed.Crypto)
                throw new ArgumentException(
                    $"'{AlpacaMarketDataFeed.Crypto}' is a crypto feed; set {nameof(UseCrypto)} to true for crypto market data.",
                    nameof(marketDataFeedOverride));

            return normalized;
        }

        /// <summary>
        /// Resolve and validate the market-data WebSocket URL for the effective feed.
        /// </summary>
        public string ResolveMarketDataWebSocketUrl(
            bool? isDemoOverride = null,
            string? marketDataFeedOverride = null,
            string? webSocketUrlOverride = null)
        {
            // The feed is resolved first, so an invalid feed override throws before any URL is
            // checked.
            var feed = ResolveMarketDataFeed(isDemoOverride, marketDataFeedOverride);
            if (UseCrypto)
            {
                var configured = !string.IsNullOrWhiteSpace(webSocketUrlOverride)
                    ? webSocketUrlOverride
                    : CryptoMarketDataWebSocketUrl;
                var cryptoWebSocketUrl = RequireSecureTradingBaseUrl(
                    configured,
                    WebSocketSchemes,
                    "Alpaca crypto market-data WebSocket URL");
                // The trailing slash is trimmed, then AlpacaConstants.CryptoMarketDataStreamPath
                // must match exactly, case-sensitively.
                var cryptoPath = new Uri(cryptoWebSocketUrl).AbsolutePath.TrimEnd('/');
                if (!cryptoPath.EndsWith(AlpacaConstants.CryptoMarketDataStreamPath, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Alpaca crypto market-data WebSocket URL must end with /v1beta3/crypto/us.");
                return cryptoWebSocketUrl;
            }

            // Same precedence as the trading stream: null and true pick paper, only false picks
            // live.
            var explicitOverride = !string.IsNullOrWhiteSpace(webSocketUrlOverride)
                ? webSocketUrlOverride
                : isDemoOverride != false
                    ? PaperMarketDataWebSocketUrl
                    : LiveMarketDataWebSocketUrl;
            // A feed that passed validation but has no stream path is still reported as
            // unsupported. The list is sorted so the message is stable.
            var streamPath = AlpacaStockFeeds.StreamPath(feed)
                ?? throw new InvalidOperationException(
                    $"Unsupported Alpaca market-data feed '{feed}'. Use one of: {string.Join(", ", SupportedMarketDataFeeds.Order())}.");
            // Without an override the fixed stock stream host is used, and MarketDataBaseUrl plays
            // no part.
            return !string.IsNullOrWhiteSpace(explicitOverride)
                ? ResolveStockFeedWebSocketUrl(explicitOverride.Trim(), feed, streamPath)
                : StockMarketDataStreamBaseUrl + streamPath;
        }

        /// <summary>
        /// True when both the API key ID and the secret key are set.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(ApiKey) &&
                               !string.IsNullOrWhiteSpace(ApiSecret);

        /// <summary>Override for the crypto market-data WebSocket URL.</summary>
        public string CryptoMarketDataWebSocketUrl { get; set; }
            = Alpaca.CryptoMarketDataUrl + AlpacaConstants.CryptoMarketDataStreamPath;

        /// <summary>
        /// Null, blank or unlisted values throw. The message shows the caller's original value, not
        /// the normalized one.
        /// </summary>
        public static string NormalizeMarketDataFeed(string? value)
        {
            var feed = value?.Trim().ToLowerInvariant();
            return feed is not null && SupportedMarketDataFeeds.Contains(feed)
                ? feed
                : throw new ArgumentException(
                    $"Unsupported Alpaca market-data feed '{value}'. Use one of: {string.Join(", ", SupportedMarketDataFeeds.Order())}.",
                    nameof(value));
        }

        /// <summary>
        /// Any path on the base URL is replaced, and https maps to wss. Plain http only reaches
        /// here for loopback hosts, because validation rejects anything else.
        /// </summary>
        private static string BuildWebSocketUrl(string baseUrl, string path)
        {
            var uri = new Uri(RequireSecureTradingBaseUrl(baseUrl, HttpSchemes, "Alpaca base URL"), UriKind.Absolute);
            return new UriBuilder(uri)
            {
                Scheme = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    ? Uri.UriSchemeWss
                    : Uri.UriSchemeWs,
                Path = path,
            }.Uri.ToString().TrimEnd('/');
        }

        private static string ResolveStockFeedWebSocketUrl(string url, string feed, string streamPath)
        {
            var validated = RequireSecureTradingBaseUrl(url, WebSocketSchemes, "Alpaca market-data WebSocket URL");
            // The result is discarded; the call only makes an unsupported feed throw.
            NormalizeMarketDataFeed(feed);
            var uri = new Uri(validated, UriKind.Absolute);
            var path = uri.AbsolutePath.TrimEnd('/');
            // A URL already ending in the stream path, in any case, is returned unchanged.
            if (path.EndsWith(streamPath, StringComparison.OrdinalIgnoreCase))
                return validated;

            var lastSeparator = path.LastIndexOf('/');
            var basePath = path;
            if (lastSeparator >= 0 &&
                SupportedMarketDataFeeds.Contains(path[(lastSeparator + 1)..].ToLowerInvariant()))
                basePath = path[..lastSeparator];

            // The first matching suffix wins, and anything before it is kept: "/gw/v1beta1"
            // becomes "/gw" plus the stream path.
            foreach (var suffix in StreamVersionSuffixes)
            {
                if (!basePath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    continue;
                var builder = new UriBuilder(uri)
                {
                    Path = basePath[..^suffix.Length] + streamPath,
                };
                return builder.Uri.ToString();
            }

            throw new InvalidOperationException(
                "Alpaca market-data WebSocket URL '" + url + "' must end with a supported stream version path.");
        }

        /// <summary>
        /// Returns the trimmed input text rather than a re-serialized Uri, so callers own any
        /// trailing-slash handling.
        /// </summary>
        private static string RequireSecureTradingBaseUrl(
            string? value,
            IReadOnlyCollection<string> allowedSchemes,
            string name)
        {
            var candidate = value?.Trim();
            if (string.IsNullOrWhiteSpace(candidate) ||
                !Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
                !allowedSchemes.Contains(uri.Scheme) ||
                string.IsNullOrWhiteSpace(uri.Host))
                throw new InvalidOperationException(
                    $"{name} must be an absolute {string.Join("/", allowedSchemes).ToUpperInvariant()} URL; got '{value ?? "null"}'.");

            // "user:pass@host" forms are rejected outright.
            if (!string.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidOperationException(name + " must not contain credentials.");
            if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidOperationException(name + " must not contain a query or a fragment.");

            var isPlaintext = uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeWs;
            if (isPlaintext &&
                !uri.IsLoopback &&
                !(System.Net.IPAddress.TryParse(uri.Host, out var address) && System.Net.IPAddress.IsLoopback(address)))
                throw new InvalidOperationException(
                    name + " must use HTTPS or WSS; loopback HTTP/WS is allowed only for local tests.");

            return candidate;
        }
    }
}
