/*
 * Turns requested broker connection settings into the settings actually used for a live venue. For
 * Alpaca venues, BuildVenueConnectionOptions resolves the trading and market-data endpoints first
 * and passes them to ResolveCredentialPair. That method takes keys from explicit arguments, then
 * the credential service, then configuration. Binance venues take keys, URLs, account currency and
 * profile from ResolveBinanceConfiguration instead.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Security;

namespace App.Conversion;

internal static partial class BrokerConnectionFactory
{
  internal static BrokerCredentialPair? ResolveCredentialPair(
    AlpacaApiConfiguration configuration,
    IBrokerCredentialService? credentials,
    bool isDemo,
    string endpoint,
    string? apiKey = null,
    string? apiSecret = null,
    string? profileId = null,
    IReadOnlyList<string>? transportOrigins = null)
  {
    // The profile is checked first, so a demo-prefixed profile on a live request, or a
    // live-prefixed one on a demo request, throws ArgumentException even when explicit keys are
    // supplied.
    var profile = ResolveProfile(profileId, isDemo);
    if (profile.StartsWith(Localization.Messages.DemoProfilePrefix(), StringComparison.Ordinal) && !isDemo)
    {
      throw new ArgumentException(Localization.Messages.ProfileEnvironmentMismatch());
    }

    if (profile.StartsWith(Localization.Messages.LiveProfilePrefix(), StringComparison.Ordinal) && isDemo)
    {
      throw new ArgumentException(Localization.Messages.ProfileEnvironmentMismatch());
    }

    // Keys passed in by the caller take precedence over both the credential service and
    // configuration.
    var explicitPair = PairFromExplicitKeys(apiKey, apiSecret);
    if (explicitPair is not null)
    {
      return explicitPair;
    }

    if (credentials is not null)
    {
      return credentials.ResolvePair(
        Localization.Messages.AlpacaProviderId(),
        profile,
        endpoint,
        isDemo,
        transportOrigins ?? ResolveEndpoints(configuration, isDemo, endpoint, null, null, null, null));
    }

    // Without a credential service, configured keys are used only for profiles lacking the
    // override marker; a marked profile yields null and so no keys.
    if (!profile.Contains(Localization.Messages.ProfileOverrideMarker(), StringComparison.Ordinal))
    {
      return PairFromConfiguration(configuration.ApiKey, configuration.ApiSecret);
    }

    return null;
  }

  internal static LiveVenueConnectionOptions BuildVenueConnectionOptions(
    LiveVenueConnectionOptions options,
    AlpacaApiConfiguration alpaca,
    BinanceApiConfiguration binance,
    IBrokerCredentialService credentials)
  {
    BrokerCredentialPair? pair = null;
    var baseUrl = options.BaseUrl;
    var webSocketUrl = options.WebSocketUrl;
    var accountCode = options.AccountCode;
    var profileId = options.ProfileId;
    var marketDataBaseUrl = options.MarketDataBaseUrl;
    var marketDataWebSocketUrl = options.MarketDataWebSocketUrl;
    var marketDataFeed = options.MarketDataFeed;

    if (TradingVenueIds.IsAlpaca(options.ProviderId))
    {
      // The per-venue trading base URL is resolved first because it is both the endpoint given to
      // the credential lookup and the base passed into ResolveEndpoints.
      var tradingBaseUrl = alpaca.ForVenue(options.ProviderId).ResolveTradingBaseUrl(options.IsDemo, options.BaseUrl);
      var venueConfiguration = alpaca.ForVenue(options.ProviderId);
      var endpoints = ResolveEndpoints(
        venueConfiguration,
        options.IsDemo,
        tradingBaseUrl,
        options.WebSocketUrl,
        options.MarketDataBaseUrl,
        options.MarketDataWebSocketUrl,
        options.MarketDataFeed);
      pair = ResolveCredentialPair(
        venueConfiguration,
        credentials,
        options.IsDemo,
        tradingBaseUrl,
        options.ApiKey,
        options.ApiSecret,
        options.ProfileId,
        endpoints);
      // These indexes assume ResolveEndpoints returns trading REST, trading WebSocket, market-data
      // REST and market-data WebSocket URLs in that order.
      baseUrl = endpoints[0];
      webSocketUrl = endpoints[1];
      marketDataBaseUrl = endpoints[2];
      marketDataWebSocketUrl = endpoints[3];
      marketDataFeed = venueConfiguration.ResolveMarketDataFeed(options.IsDemo, options.MarketDataFeed);
    }
    else if (options.ProviderId == Localization.Messages.BinanceProviderId())
    {
      // In this branch, keys come only from the resolved Binance configuration, not from
      // options.ApiKey or options.ApiSecret.
      var binanceConfiguration = ResolveBinanceConfiguration(options, binance, credentials);
      pair = PairFromConfiguration(binanceConfiguration.ApiKey, binanceConfiguration.ApiSecret);
      baseUrl = binanceConfiguration.BaseUrl;
      webSocketUrl = binanceConfiguration.WebSocketUrl;
      accountCode = binanceConfiguration.AccountCurrency;
      profileId = binanceConfiguration.Profile;
    }
    else
    {
      // Any other provider gets the same options instance back, with no credential lookup.
      return options;
    }

    // Unresolved fields are copied through; ApiKey and ApiSecret become null when no pair was
    // found.
    return new LiveVenueConnectionOptions
    {
      ProviderId = options.ProviderId,
      ProfileId = profileId,
      AccountId = options.AccountId,
      CredentialCacheAccountId = options.CredentialCacheAccountId,
      AccountCode = accountCode,
      IsDemo = options.IsDemo,
      ClientId = options.ClientId,
      ClientSecret = options.ClientSecret,
      ApiKey = pair?.ApiKey,
      ApiSecret = pair?.ApiSecret,
      AccessToken = options.AccessToken,
      RefreshToken = options.RefreshToken,
      BaseUrl = baseUrl,
      WebSocketUrl = webSocketUrl,
      MarketDataBaseUrl = marketDataBaseUrl,
      MarketDataWebSocketUrl = marketDataWebSocketUrl,
      MarketDataFeed = marketDataFeed,
      SessionCookie = options.SessionCookie,
      CsrfToken = options.CsrfToken,
      Username = options.Username,
      Password = options.Password,
      SystemName = options.SystemName,
      AllowInsecureTls = options.AllowInsecureTls,
      EnableExtendedHours = options.EnableExtendedHours,
      Simulation = options.Simulation,
    };
  }
}
