using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

/// <summary>Broker clients for futures contract look-ups, one per venue, made by the live broker client factory.</summary>
public sealed partial class FuturesContractClientCache
{
    private readonly Dictionary<string, ILiveBrokerClient> _clients = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _clientsGate = new(1, 1);

    public FuturesContractClientCache(ILiveBrokerClientFactory factory, WelvoroConfiguration welvoroConfig, ILogger<FuturesContractClientCache> logger)
    {
        _factory = factory;
        _welvoroConfig = welvoroConfig;
        _logger = logger;
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Binance contracts are read through the configured Binance profile.</summary>
    private LiveVenueConnectionOptions ResolveBinanceVenue()
    {
        var binance = _welvoroConfig.Binance ?? new BinanceApiConfiguration();
        return new LiveVenueConnectionOptions { ProviderId = "Binance", IsDemo = binance.IsDemo };
    }

    private static void DisposeClient(ILiveBrokerClient client) => client.Dispose();
}
