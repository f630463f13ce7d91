/*
 * Routes each connect request to a per-venue client factory, chosen by normalized provider id.
 * When simulation is forced, every provider is sent to the simulated factory except those in a
 * configured set, which may contain only Rithmic or CQG. The constructor parses that set first,
 * then builds all sub-factories up front with the shared logger factory and data folder.
 * IsSimulated is the single decision used by Create and by the Rithmic and CQG login resolvers.
 * Binance configuration lookup is delegated to the Binance factory.
 */
using WELVORO.Alpaca;
using WELVORO.Binance;
using WELVORO.Core.Configuration;
using WELVORO.CTrader.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Simulation;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed class RelayVenueAwareUpstreamClientFactory : IRelayUpstreamClientFactory, IRelayRithmicLoginResolver, IRelayCqgLoginResolver, IRelayBinanceConfigurationResolver
{
    private readonly bool _forceSimulation;
    private readonly CTraderRelayUpstreamClientFactory _cTraderRelayUpstreamClientFactory;
    private readonly AlpacaRelayUpstreamClientFactory _alpacaRelayUpstreamClientFactory;
    private readonly BinanceRelayUpstreamClientFactory _binanceRelayUpstreamClientFactory;
    private readonly InteractiveBrokersRelayUpstreamClientFactory _interactiveBrokersRelayUpstreamClientFactory;
    private readonly SimulatedRelayUpstreamClientFactory _simulatedRelayUpstreamClientFactory;
    /// <summary>
    /// Holds normalized provider ids that bypass forced simulation, and
    /// ParseSimulatedModeRealProviders limits it to the allow-list below.
    /// </summary>
    private readonly IReadOnlySet<string> _simulatedModeRealProviders;

    public bool UsesHostedCTraderConnect(LiveBrokerConnectRequest request)
    {
        // Returns false for every request, unlike the cTrader factory, which consults its
        // configured or supplied secret.
        return false;
    }

    private static readonly IReadOnlyCollection<string> SimulatedModeRealProviderAllowList = new[]
    {
        TradingVenueIds.Rithmic,
        TradingVenueIds.Cqg,
    };

    public static IReadOnlyCollection<string> AllowedSimulatedModeRealProviders
    {
        get { return SimulatedModeRealProviderAllowList; }
    }

    /// <summary>
    /// Parsing runs before any sub-factory is built, so an invalid provider list throws here and no
    /// instance is created.
    /// </summary>
    public RelayVenueAwareUpstreamClientFactory(bool forceSimulation, ILoggerFactory loggerFactory, SimulationVenueStateStore? simulationStateStore = null, string? dataFolder = null, RithmicApiConfiguration? rithmicConfiguration = null, string? simulatedModeRealProviders = null, CqgApiConfiguration? cqgConfiguration = null, InteractiveBrokersApiConfiguration? interactiveBrokersConfiguration = null, CTraderApiConfiguration? cTraderConfiguration = null)
    {
        _forceSimulation = forceSimulation;
        _simulatedModeRealProviders = ParseSimulatedModeRealProviders(simulatedModeRealProviders);
        _cTraderRelayUpstreamClientFactory = new CTraderRelayUpstreamClientFactory(loggerFactory, cTraderConfiguration);
        _alpacaRelayUpstreamClientFactory = new AlpacaRelayUpstreamClientFactory(loggerFactory, dataFolder);
        _binanceRelayUpstreamClientFactory = new BinanceRelayUpstreamClientFactory(loggerFactory, dataFolder, null);
        _interactiveBrokersRelayUpstreamClientFactory = new InteractiveBrokersRelayUpstreamClientFactory(
            loggerFactory,
            dataFolder,
            interactiveBrokersConfiguration?.TwsApiAssemblyPath);
        _simulatedRelayUpstreamClientFactory = new SimulatedRelayUpstreamClientFactory(
            loggerFactory,
            simulationStateStore);
    }

    public IRelayUpstreamClient Create(LiveBrokerConnectRequest request)
    {
        // Under forced simulation, a provider not in the real-provider set becomes Simulation. Ids
        // that TryNormalize rejects also become Simulation, so they never reach Normalize.
        var providerId = IsSimulated(request.ProviderId)
            ? TradingVenueIds.Simulation
            : TradingVenueIds.Normalize(request.ProviderId);

        return providerId switch
        {
            TradingVenueIds.Simulation => _simulatedRelayUpstreamClientFactory.Create(request),
            TradingVenueIds.CTrader or TradingVenueIds.CTraderReplica
                => _cTraderRelayUpstreamClientFactory.Create(request),
            TradingVenueIds.Alpaca
                => _alpacaRelayUpstreamClientFactory.Create(request),
            TradingVenueIds.InteractiveBrokers
                => _interactiveBrokersRelayUpstreamClientFactory.Create(request),
            TradingVenueIds.Binance
                => _binanceRelayUpstreamClientFactory.Create(request),
            TradingVenueIds.Rithmic
                => throw new InvalidOperationException($"{TradingVenueIds.Rithmic} is not implemented in this build."),
            TradingVenueIds.Cqg
                => throw new InvalidOperationException($"{TradingVenueIds.Cqg} is not implemented in this build."),
            _ => throw new InvalidOperationException($"Unsupported provider '{providerId}'."),
        };
    }

    /// <summary>
    /// Succeeds only when simulation is forced and Rithmic is not in the real-provider set. For
    /// example, with forceSimulation true and the set empty, IsSimulated returns true, so the
    /// request's fields are returned as they are. With forceSimulation false, this throws.
    /// </summary>
    public (string WebSocketUrl, string SystemName, string Username) ResolveRithmicLogin(LiveBrokerConnectRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsSimulated(TradingVenueIds.Rithmic))
        {
            throw new InvalidOperationException($"{TradingVenueIds.Rithmic} is not implemented in this build.");
        }

        return (request.WebSocketUrl, request.SystemName, request.Username);
    }

    /// <summary>
    /// Follows the same rule as the Rithmic resolver, applied to CQG.
    /// </summary>
    public (string WebSocketUrl, string Username) ResolveCqgLogin(LiveBrokerConnectRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsSimulated(TradingVenueIds.Cqg))
        {
            throw new InvalidOperationException($"{TradingVenueIds.Cqg} is not implemented in this build.");
        }

        return (request.WebSocketUrl, request.Username);
    }

    public BinanceApiConfiguration? ResolveBinanceConfiguration(LiveBrokerConnectRequest request)
    {
        return _binanceRelayUpstreamClientFactory.ResolveBinanceConfiguration(request);
    }

    /// <summary>
    /// Returns false whenever simulation is not forced. Otherwise it returns true unless the
    /// normalized id is in the real-provider set, and an id that cannot be normalized counts as
    /// simulated.
    /// </summary>
    public bool IsSimulated(string providerId)
    {
        if (!_forceSimulation)
        {
            return false;
        }

        if (TradingVenueIds.TryNormalize(providerId, out var normalized))
        {
            return !_simulatedModeRealProviders.Contains(normalized);
        }

        return true;
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces, trims each entry and drops empty ones. Null or
    /// whitespace input yields an empty set. Entries are stored normalized with ordinal comparison,
    /// so two spellings that normalize to the same id collapse into one.
    /// </summary>
    public static IReadOnlySet<string> ParseSimulatedModeRealProviders(string? value)
    {
        var providers = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(value))
        {
            return providers;
        }

        var parts = value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            var rawProvider = parts[i];
            // An unrecognized id and a recognized id outside the allow-list produce the same error
            // message, which lists the allowed values.
            if (!TradingVenueIds.TryNormalize(rawProvider, out var normalized))
            {
                throw new InvalidOperationException($"Unsupported BrokerManager:SimulatedPriceData:RealProviderDataProviders entry '{rawProvider}'. Allowed values: {string.Join(", ", AllowedSimulatedModeRealProviders)}.");
            }

            if (!AllowedSimulatedModeRealProviders.Contains(normalized))
            {
                throw new InvalidOperationException($"Unsupported BrokerManager:SimulatedPriceData:RealProviderDataProviders entry '{rawProvider}'. Allowed values: {string.Join(", ", AllowedSimulatedModeRealProviders)}.");
            }

            providers.Add(normalized);
        }

        return providers;
    }
}
