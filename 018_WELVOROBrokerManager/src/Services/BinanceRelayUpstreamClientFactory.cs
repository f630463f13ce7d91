/*
 * Builds a new BinanceClient, wrapped as a relay upstream client, for every connect request, so
 * requests never share a client instance. Settings are resolved from the request together with the
 * factory's optional default configuration.
 */
using System.IO;
using WELVORO.Binance;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Connects one relay journey to one isolated Binance client.
/// </summary>
public sealed class BinanceRelayUpstreamClientFactory : IRelayUpstreamClientFactory, IRelayBinanceConfigurationResolver
{
    private readonly ILoggerFactory loggerFactory;
    private readonly string? dataFolder;
    private readonly BinanceApiConfiguration? configuration;

    public BinanceRelayUpstreamClientFactory(
        ILoggerFactory loggerFactory,
        string? dataFolder = null,
        BinanceApiConfiguration? configuration = null)
    {
        this.loggerFactory = loggerFactory;
        this.dataFolder = dataFolder;
        this.configuration = configuration;
    }

    public IRelayUpstreamClient Create(LiveBrokerConnectRequest request)
    {
        // Resolved per request, so each client gets settings derived from its own connect request.
        BinanceApiConfiguration effective = this.ResolveBinanceConfiguration(request);

        // When no data folder was given, this falls back to the process's current directory,
        // evaluated at each Create call.
        BinanceClient client = new(
            effective,
            this.dataFolder ?? Directory.GetCurrentDirectory(),
            this.loggerFactory);

        return new BinanceRelayUpstreamClient(client);
    }

    public BinanceApiConfiguration ResolveBinanceConfiguration(LiveBrokerConnectRequest request) =>
        BinanceVenueConfiguration.FromConnectRequest(
            request,
            this.configuration);
}
