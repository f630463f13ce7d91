using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.BrokerManager.Services;
using WELVORO.Core.LiveBroker;
using Xunit;

namespace WELVORO.Tests.Manager;

/// <summary>
/// The venue routing that the manager's Program registers as its upstream factory and builds
/// before it listens.
/// </summary>
public class VenueRoutingTests
{
    /// <summary>
    /// Live mode refuses an unknown venue and one this build does not serve; forced simulation
    /// sends every venue but the listed real providers to the simulated venue; a real-provider
    /// list naming a venue outside Rithmic and CQG stops the start.
    /// </summary>
    [Fact]
    public void TheVenueFactoryRefusesUnknownVenuesAndChecksItsRealProviderList()
    {
        var live = new RelayVenueAwareUpstreamClientFactory(false, NullLoggerFactory.Instance);
        Assert.Contains("Unsupported trading provider ID 'nasdaq'",
            Assert.Throws<ArgumentException>(() => live.Create(new LiveBrokerConnectRequest { ProviderId = "nasdaq" })).Message);
        Assert.Contains("not implemented in this build",
            Assert.Throws<InvalidOperationException>(() => live.Create(new LiveBrokerConnectRequest { ProviderId = "Rithmic" })).Message);
        Assert.False(live.IsSimulated(TradingVenueIds.Binance));

        var forced = new RelayVenueAwareUpstreamClientFactory(true, NullLoggerFactory.Instance, simulatedModeRealProviders: "rithmic; cqg");
        Assert.Equal((true, true, false), (forced.IsSimulated("binance"), forced.IsSimulated("nasdaq"), forced.IsSimulated(" CQG ")));
        Assert.Throws<InvalidOperationException>(() =>
            new RelayVenueAwareUpstreamClientFactory(true, NullLoggerFactory.Instance, simulatedModeRealProviders: "cqg,binance"));
    }
}
