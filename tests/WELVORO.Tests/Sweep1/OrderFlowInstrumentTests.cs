using WELVORO.Core.LiveBroker;
using WELVORO.Simulation;
using Xunit;

namespace WELVORO.Tests.Sweep1;

public class OrderFlowInstrumentTests
{
    [Fact]
    public void UnlistedSimulatedFuturesResolveWithCarryFromTheDecemberAnchor()
    {
        // The simulated venue trades a name that its configuration does not list only as a
        // ".SIM" order-flow future: March 2027 lies 91 days after the December anchor, so the
        // anchor price carries 0.0235 a year and snaps to the quarter-point tick.
        Assert.True(SimulationOrderFlowInstruments.TryCreateInstrumentContract("esh27.sim", null, out var contract));
        Assert.Equal(("ESH27.SIM", "flow-esh27.sim", 7748.00m, 0.25m), (contract.SymbolName, contract.InstrumentId, contract.SyntheticBasePrice, contract.SyntheticSpread));
        Assert.Equal(SimulationInstrumentClass.Futures, contract.InstrumentClass);

        Assert.False(SimulationOrderFlowInstruments.TryCreateInstrumentContract("ESH27", null, out _));
        Assert.False(SimulationOrderFlowInstruments.TryCreateInstrumentContract("CLH27.SIM", null, out _));
        Assert.False(SimulationOrderFlowInstruments.UsesOrderFlow(SimulationModeIds.Random, []));
    }
}
