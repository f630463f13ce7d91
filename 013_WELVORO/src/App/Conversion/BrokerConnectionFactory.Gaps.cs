using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Security;

namespace App.Conversion;

/// <summary>The profile, key pair and endpoint helpers that the broker connection factory calls.</summary>
internal static partial class BrokerConnectionFactory
{
  /// <summary>A blank profile is the provider's default slot; any other is compared trimmed and lower-case.</summary>
  private static string ResolveProfile(string? profileId, bool isDemo)
    => string.IsNullOrWhiteSpace(profileId) ? BrokerCredentialProfiles.AlpacaDefault : profileId.Trim().ToLowerInvariant();

  /// <summary>A pair only when both the key and the secret are given.</summary>
  private static BrokerCredentialPair? PairFromExplicitKeys(string? apiKey, string? apiSecret)
    => string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret)
      ? null
      : new BrokerCredentialPair(apiKey.Trim(), apiSecret.Trim());

  private static BrokerCredentialPair? PairFromConfiguration(string? apiKey, string? apiSecret)
    => PairFromExplicitKeys(apiKey, apiSecret);

  /// <summary>
  /// The venue's endpoints in a fixed order: 0 trading REST, 1 trading WebSocket, 2 market data
  /// REST, 3 market data WebSocket; each override wins over the configured value.
  /// </summary>
  internal static IReadOnlyList<string> ResolveEndpoints(
    AlpacaApiConfiguration configuration,
    bool isDemo,
    string? tradingBaseUrl,
    string? webSocketUrl,
    string? marketDataBaseUrl,
    string? marketDataWebSocketUrl,
    string? marketDataFeed)
    =>
    [
      configuration.ResolveTradingBaseUrl(isDemo, tradingBaseUrl),
      configuration.ResolveTradingWebSocketUrl(isDemo, webSocketUrl),
      configuration.ResolveMarketDataBaseUrl(marketDataBaseUrl),
      configuration.ResolveMarketDataWebSocketUrl(isDemo, marketDataFeed, marketDataWebSocketUrl),
    ];

  /// <summary>
  /// The Binance settings of the options, with the keys the options carry or, failing that, the
  /// pair the credential vault holds for the resolved profile and base URL.
  /// </summary>
  private static BinanceApiConfiguration ResolveBinanceConfiguration(
    LiveVenueConnectionOptions options,
    BinanceApiConfiguration binance,
    IBrokerCredentialService? credentials)
  {
    var configuration = BinanceVenueConfiguration.FromOptions(options, binance);
    var pair = PairFromExplicitKeys(options.ApiKey, options.ApiSecret)
      ?? credentials?.ResolvePair(TradingVenueIds.Binance, configuration.Profile, configuration.BaseUrl, configuration.IsDemo);
    if (pair is not null)
    {
      configuration.ApiKey = pair.ApiKey;
      configuration.ApiSecret = pair.ApiSecret;
    }

    return configuration;
  }

  /// <summary>
  /// The Alpaca settings for the stock or crypto venue, with the key pair the explicit keys, the
  /// credential vault or the configuration give, as the connection endpoints build them.
  /// </summary>
  internal static AlpacaApiConfiguration ResolveAlpacaConfiguration(
    WelvoroConfiguration configuration,
    IBrokerCredentialService? credentials,
    bool useCrypto,
    bool isDemo,
    string? apiKey,
    string? apiSecret)
    => WELVORO.Api.Endpoints.AlpacaDataEndpoints.BuildAlpacaApiConfiguration(
      configuration,
      new WELVORO.Api.Models.AlpacaConnectionApiRequest { IsDemo = isDemo, ApiKey = apiKey, ApiSecret = apiSecret },
      useCrypto,
      credentials);
}

internal static partial class BrokerConnectionFactory
{
  /// <summary>
  /// The configured Alpaca settings as a copy for the stock or crypto venue, with the key pair that
  /// the credential service, the explicit keys or the configuration give for the environment.
  /// </summary>
  internal static AlpacaApiConfiguration CreateAlpacaConfiguration(
    WelvoroConfiguration configuration,
    IBrokerCredentialService? credentials,
    bool crypto,
    bool isDemo,
    string? apiKey,
    string? apiSecret)
  {
    var alpaca = (configuration.Alpaca ?? new AlpacaApiConfiguration())
      .ForVenue(crypto ? TradingVenueIds.AlpacaCrypto : TradingVenueIds.Alpaca);
    var pair = ResolveCredentialPair(alpaca, credentials, isDemo, alpaca.ResolveTradingBaseUrl(isDemo), apiKey, apiSecret);
    if (pair is not null)
    {
      alpaca.ApiKey = pair.ApiKey;
      alpaca.ApiSecret = pair.ApiSecret;
    }

    return alpaca;
  }
}
