/*
 * Picks the factory that opens a live broker client from the connection's provider id. Options are
 * first defaulted, normalized and enriched with the Alpaca and Binance settings and credentials,
 * so dispatch uses the enriched provider id. The direct provider goes to the venue-aware factory;
 * Rithmic and every other id go through the relay with credentials resolved from configuration and
 * the data directory. When unshipped brokers are excluded, any non-direct provider throws
 * NotSupportedException.
 */
using WELVORO.Api.Security;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Security;
using App.Conversion;

namespace WELVORO.Api.Services;

/// <summary>
/// Live broker client factory: the direct venue is served by the venue-aware factory,
/// Rithmic and the remaining venues are opened through the outbound broker relay.
/// </summary>
public sealed class RelayAwareLiveBrokerClientFactory : ILiveBrokerClientFactory
{
    private readonly VenueAwareLiveBrokerClientFactory _inner;
    private readonly BrokerRelayLiveBrokerClientFactory _relay;
    private readonly RithmicApiConfiguration _rithmicApi;
    private readonly CqgApiConfiguration _cqgApi;
    private readonly string _dataDirectory;
    private readonly IBrokerCredentialService _credentialService;
    private readonly AlpacaApiConfiguration _alpacaApi;
    private readonly BinanceApiConfiguration _binanceApi;

    /// <summary>
    /// Missing configuration sections fall back to default instances, and a missing data folder
    /// falls back to the application base directory, so later resolution never sees null settings.
    /// </summary>
    public RelayAwareLiveBrokerClientFactory(VenueAwareLiveBrokerClientFactory inner, BrokerRelayLiveBrokerClientFactory relay, WelvoroConfiguration configuration, IBrokerCredentialService credentialService)
    {
        _inner = inner;
        _relay = relay;
        _rithmicApi = configuration.Rithmic ?? new RithmicApiConfiguration();
        _cqgApi = configuration.Cqg ?? new CqgApiConfiguration();
        _dataDirectory = configuration.DataFolder ?? AppContext.BaseDirectory;
        _credentialService = credentialService;
        _alpacaApi = configuration.Alpaca ?? new AlpacaApiConfiguration();
        _binanceApi = configuration.Binance ?? new BinanceApiConfiguration();
    }

    public ILiveBrokerClient Create(LiveVenueConnectionOptions options)
    {
        // Null options are replaced by a default instance before normalizing.
        var effective = (options ?? new LiveVenueConnectionOptions()).Normalize();
        effective = BrokerConnectionFactory.BuildVenueConnectionOptions(effective, _alpacaApi, _binanceApi, _credentialService);
        var providerId = effective.ProviderId;
        if (providerId == Resources.ProviderCatalog.DirectProviderId())
            return _inner.Create(effective);
        if (providerId == Resources.ProviderCatalog.RithmicProviderId())
        {
            if (CustomerReleaseMode.AreUnshippedBrokersExcluded())
                throw new NotSupportedException(Resources.ProviderCatalog.RithmicUnavailable());
            // Rithmic credentials are resolved from the effective options, the Rithmic settings
            // and the data directory before the relay connects.
            return _relay.Create(RithmicVenueCredentials.Resolve(effective, _rithmicApi, _dataDirectory));
        }
        // Every provider id other than direct and Rithmic reaches this point, including
        // unrecognised ones, and is treated as CQG.
        if (CustomerReleaseMode.AreUnshippedBrokersExcluded())
            throw new NotSupportedException(Resources.ProviderCatalog.CqgUnavailable());
        return _relay.Create(CqgVenueCredentials.Resolve(effective, _cqgApi, _dataDirectory));
    }
}
