/*
 * Picks the live broker client for a venue by its normalized provider id. It checks cTrader,
 * Alpaca, Binance, Massive and Interactive Brokers in that order and throws NotSupportedException
 * for anything else. The cTrader and Massive factories are built once in the constructor and
 * reused. The other clients are created new on every call, with settings merged from the venue
 * options and the application configuration, and they receive the configured data folder.
 */
using WELVORO.Alpaca;
using WELVORO.Binance;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api;
using WELVORO.InteractiveBrokers;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Opens the live broker client of a venue's connection options: cTrader (Open API and replica)
/// through its client factory, Alpaca (stocks and crypto), Binance and Interactive Brokers
/// through their own clients, and Massive market data through its client factory. A venue whose client is no live broker client here is refused.
/// </summary>
public sealed class VenueAwareLiveBrokerClientFactory : ILiveBrokerClientFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly WelvoroConfiguration _configuration;
    private readonly CTraderLiveBrokerClientFactory _cTrader;
    private readonly MassiveLiveBrokerClientFactory _massive;

    public VenueAwareLiveBrokerClientFactory(ILoggerFactory loggerFactory, WelvoroConfiguration configuration, CTraderConnectionRegistry? connectionRegistry = null)
    {
        _loggerFactory = loggerFactory;
        _configuration = configuration;
        _cTrader = new CTraderLiveBrokerClientFactory(loggerFactory, connectionRegistry);
        // The Massive factory is built even when no Massive section is configured, from default
        // Massive settings.
        _massive = new MassiveLiveBrokerClientFactory(loggerFactory, configuration.Massive ?? new MassiveApiConfiguration(), configuration.DataFolder!);
    }

    public ILiveBrokerClient Create(LiveVenueConnectionOptions options)
    {
        // Null options are treated as default options, and every check below uses the normalized
        // options' provider id.
        var normalized = (options ?? new LiveVenueConnectionOptions()).Normalize();
        var providerId = normalized.ProviderId;
        // The first matching branch wins, so a provider id that several checks accept is handled
        // by the earliest one.
        if (CTraderVenueSupport.IsOpenApiProvider(providerId) || CTraderVenueSupport.IsReplica(providerId))
            return _cTrader.Create(normalized);
        if (TradingVenueIds.IsAlpaca(providerId))
            return new AlpacaClient(BuildAlpacaConfiguration(normalized), _configuration.DataFolder!, _loggerFactory);
        if (providerId == TradingVenueIds.Binance)
            return new BinanceClient(BinanceVenueConfiguration.FromOptions(normalized, _configuration.Binance), _configuration.DataFolder!, _loggerFactory);
        if (providerId == TradingVenueIds.Massive)
            return _massive.Create(normalized);
        if (TradingVenueIds.IsInteractiveBrokers(providerId))
            return new InteractiveBrokersLiveBrokerClient(InteractiveBrokersClientFactory.Create(
                BuildInteractiveBrokersConfiguration(normalized, _configuration), _loggerFactory, _configuration.DataFolder!));
        throw new NotSupportedException($"Live execution through provider '{providerId}' is not available.");
    }

    /// <summary>
    /// The venue's Alpaca endpoints for its environment, over the configured Alpaca settings; the
    /// venue's keys win over the configured ones.
    /// </summary>
    private AlpacaApiConfiguration BuildAlpacaConfiguration(LiveVenueConnectionOptions options)
    {
        // ForVenue narrows the configured Alpaca settings to this provider id; an absent Alpaca
        // section starts from defaults.
        var configured = (_configuration.Alpaca ?? new AlpacaApiConfiguration()).ForVenue(options.ProviderId);
        var baseUrl = configured.ResolveTradingBaseUrl(options.IsDemo, options.BaseUrl);
        var webSocketUrl = configured.ResolveTradingWebSocketUrl(options.IsDemo, options.WebSocketUrl);
        // The feed is resolved before the market-data socket URL because that URL depends on it.
        var marketDataFeed = configured.ResolveMarketDataFeed(options.IsDemo, options.MarketDataFeed);
        var marketDataWebSocketUrl = configured.ResolveMarketDataWebSocketUrl(options.IsDemo, marketDataFeed, options.MarketDataWebSocketUrl);
        // Each resolved URL goes into both its live and paper fields, so whichever environment the
        // client reads, it gets the one chosen above from IsDemo. A non-null venue key or secret
        // is trimmed and used, and only a null one falls back to the configured value. Resize
        // protection is forced off for crypto.
        return new AlpacaApiConfiguration
        {
            UseCrypto = configured.UseCrypto,
            CryptoMarketDataWebSocketUrl = marketDataWebSocketUrl,
            ApiKey = options.ApiKey?.Trim() ?? configured.ApiKey,
            ApiSecret = options.ApiSecret?.Trim() ?? configured.ApiSecret,
            LiveTradingBaseUrl = baseUrl,
            PaperTradingBaseUrl = baseUrl,
            LiveTradingWebSocketUrl = webSocketUrl,
            PaperTradingWebSocketUrl = webSocketUrl,
            MarketDataBaseUrl = configured.ResolveMarketDataBaseUrl(options.MarketDataBaseUrl),
            LiveMarketDataWebSocketUrl = marketDataWebSocketUrl,
            PaperMarketDataWebSocketUrl = marketDataWebSocketUrl,
            DefaultMarketDataFeed = marketDataFeed,
            EnableExtendedHours = options.EnableExtendedHours,
            ResizeProtectionAfterOutsideTrade = !configured.UseCrypto && (options.ResizeProtectionAfterOutsideTrade ?? false)
        };
    }

    /// <summary>The venue's Interactive Brokers settings over the client's own defaults.</summary>
    internal static InteractiveBrokersConfiguration BuildInteractiveBrokersConfiguration(LiveVenueConnectionOptions options, WelvoroConfiguration welvoroConfiguration)
    {
        // Optional text fields without a value become empty strings, and unset confirmation flags
        // become false. The TWS API assembly path comes from the application configuration.
        var configuration = new InteractiveBrokersConfiguration
        {
            BaseUrl = options.BaseUrl ?? string.Empty,
            WebSocketUrl = options.WebSocketUrl!,
            AccountCode = options.AccountCode ?? string.Empty,
            IsDemo = options.IsDemo,
            AccessToken = options.AccessToken!,
            SessionCookie = options.SessionCookie!,
            CsrfToken = options.CsrfToken!,
            AllowInsecureTls = options.AllowInsecureTls,
            ConfirmPaperStopOrderDisclosure = options.ConfirmPaperStopOrderDisclosure ?? false,
            ConfirmOrdersWithoutMarketData = options.ConfirmOrdersWithoutMarketData ?? false,
            ResizeProtectionAfterOutsideTrade = options.ResizeProtectionAfterOutsideTrade == true,
            TwsApiAssemblyPath = welvoroConfiguration.InteractiveBrokers?.TwsApiAssemblyPath!
        };
        // TWS settings are copied only when the venue sets them, so otherwise the configuration
        // object's own initial values stay.
        if (options.ConnectionType is { } connectionType) configuration.ConnectionType = connectionType;
        if (options.TwsHost is { } twsHost) configuration.TwsHost = twsHost;
        if (options.TwsPort is { } twsPort) configuration.TwsPort = twsPort;
        if (options.TwsClientId is { } twsClientId) configuration.TwsClientId = twsClientId;
        if (options.TwsConnectTimeoutSeconds is { } timeout) configuration.TwsConnectTimeoutSeconds = timeout;
        return configuration;
    }
}
