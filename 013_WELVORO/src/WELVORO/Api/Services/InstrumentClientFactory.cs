using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Hands out the venue clients that contract and instrument data come from, through the futures
/// contract client cache, for the feeds whose venue the cache serves (Binance and Rithmic).
/// </summary>
public sealed class InstrumentClientFactory
{
    private static readonly string[] Venues = ["Binance", "Rithmic"];

    private InstrumentClientFactory(WelvoroConfiguration configuration, FuturesContractClientCache clients)
    {
        Configuration = configuration;
        Clients = clients;
    }

    public WelvoroConfiguration Configuration { get; }

    public FuturesContractClientCache Clients { get; }

    public static InstrumentClientFactory Create(WelvoroConfiguration configuration, FuturesContractClientCache clients) =>
        new(configuration, clients);

    /// <summary>A feed is served when its id names a venue of the cache (BinanceFutures is Binance's).</summary>
    public bool SupportsFeed(string? feedId) =>
        feedId is not null && Venues.Any(venue => feedId.StartsWith(venue, StringComparison.OrdinalIgnoreCase));
}
