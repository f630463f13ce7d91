/*
 * Builds relay upstream clients backed by an in-process simulated venue. Create turns a connect
 * request into normalized simulation connection options. It then wraps a new
 * SimulatedTradingVenue, given a logger and the optional shared state store, in a
 * SimulatedRelayUpstreamClient.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.LiveBroker;
using WELVORO.Simulation;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Maps the existing venue-neutral relay commands onto <see cref="WELVORO.Simulation.SimulatedTradingVenue"/>.
/// </summary>
public sealed class SimulatedRelayUpstreamClientFactory : IRelayUpstreamClientFactory
{
    private readonly Microsoft.Extensions.Logging.ILoggerFactory loggerFactory;
    private readonly SimulationVenueStateStore? stateStore;

    public SimulatedRelayUpstreamClientFactory(
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        SimulationVenueStateStore? stateStore = null)
    {
        this.loggerFactory = loggerFactory;
        this.stateStore = stateStore;
    }

    public IRelayUpstreamClient Create(LiveBrokerConnectRequest request)
    {
        // Throws InvalidDataException before any venue exists when the request carries no
        // simulation descriptor. The provider is always set to the simulation id, whatever the
        // request holds.
        var options = new LiveVenueConnectionOptions
        {
            ProviderId = TradingVenueIds.Simulation,
            AccountId = request.AccountId,
            IsDemo = request.IsDemo,
            Simulation = request.Simulation
                ?? throw new InvalidDataException("A simulation venue connect request requires a simulation descriptor.")
        }.Normalize();

        return new SimulatedRelayUpstreamClient(new SimulatedTradingVenue(
            options,
            loggerFactory.CreateLogger<SimulatedTradingVenue>(),
            stateStore,
            null));
    }
}
