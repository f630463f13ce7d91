using WELVORO.Core.LiveBroker;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue
{
    /// <summary>
    /// A name that the configuration does not list is tradable only as a simulated order-flow
    /// future (".SIM"); any other name resolves to null.
    /// </summary>
    private static SimulationInstrumentContract? CreateOrdinaryContract(string symbolName) =>
        SimulationOrderFlowInstruments.TryCreateInstrumentContract(symbolName, null, out SimulationInstrumentContract? contract)
            ? contract
            : null;
}
