/*
 * Runs a one-instrument simulation with random traders built from an Excel configuration file. It
 * creates the market for ABC, seeds AMRandom from the "Random seed" sheet plus simId, and starts a
 * price seed agent. It then builds the traders through AgentGenerators from the "Randomtraders"
 * list and runs over a fixed two-day window. The shutdown matches the other test simulations: wait
 * for start, wait while data remains, stop the market and wait for both loggers. Any exception is
 * printed and makes RunSimulations return false.
 */
using welvoro.collections.utils;
using welvoro.core.com.engine;
using welvoro.core.com.financial.securities;
using welvoro.core.com.market.matching;
using welvoro.engine.com.agents.helpers;
using welvoro.engine.com.agents.priceseed;
using welvoro.engine.com.agents.random;
using welvoro.engine.com.main;
using welvoro.logging.com.basic;
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.simulations.tests;

public class TestRandomTrader : AbstractSim
{
    /// <summary>
    /// Kept for the Excel reader created in RunSimulations.
    /// </summary>
    private string _configFileName;

    public TestRandomTrader(string configFileName) : base(configFileName)
    {
        _configFileName = configFileName;
    }

    public override bool RunSimulations()
    {
        try
        {
            var simId = 1;
            var engineName = "Sim";

            var instruments = new List<IInstrument>();
            var instrumentIds = new List<string>();

            // The exchange becomes "NYSE@1"; its UniqueId is the only entry handed to agent
            // configs.
            var equityInstrument = makeEquityInstrument("ABC", null, "NYSE", simId);
            instruments.Add(equityInstrument);
            instrumentIds.Add(equityInstrument.UniqueId);

            // Set Up Market Environment

            var marketConfig = new MarketEngineConfig(engineName, simId, ConstantLatencySettings.Default(), false);
            // These two flags match the two loggers awaited at shutdown.
            marketConfig.EnableVeryBasicLogging = true;
            marketConfig.LogMatchingEngine = true;

            var engine = Runner.GetEngine();

            if (!engine.CreateMarketEnvironment(marketConfig, instruments))
            {
                throw new Exception("Unable To Create Market Environment");
            }

            var randomTraderConfigs = new Dictionary<RandomTrader, RandomTrader_ExternalConfig>();

            var config = new ExcelConfigurationReader(_configFileName);
            // The first row's "seed" cell plus simId, so a seed of 7 becomes 8. A non-numeric cell
            // throws and ends the run with false.
            var masterSeed = Convert.ToInt32(config.GetAgentConfigurationList("Random seed")[0]["seed"]) + simId;
            // Seeded before the price seed agent and the traders start.
            AMRandom.Instance.CreateRandomForSim(simId, masterSeed);
            foreach (var instrument in instruments)
            {
                if (instrument.Symbol != "EVENTS")
                {
                    // Every seed agent here is named "priceSeed-" with no symbol. With the single
                    // instrument, only one such agent exists.
                    var marketConfig_priceSeedAgent = new PriceSeedAgent_SimpleConfig("priceSeed-", marketConfig.Name, simId, instrumentIds, instrument.Symbol);
                    var priceSeedAgent = new PriceSeedAgent(marketConfig_priceSeedAgent.Name);
                    engine.RegisterAgent(priceSeedAgent);
                    engine.StartAgent(marketConfig_priceSeedAgent);
                }
            }
            // The list name must match the workbook exactly, including case.
            var randomTradersConfigurationList = config.GetAgentConfigurationList("Randomtraders");

            AgentGenerators.MakeRandomTradersFromList(engine, marketConfig, simId, instrumentIds, randomTraderConfigs,
                randomTradersConfigurationList);

            // Two trading days, from the first morning to the next day's close, in the
            // instrument's time zone.
            var startTime = new DateTime(2017, 10, 2, 9, 30, 0);
            var endTime = new DateTime(2017, 10, 3, 16, 00, 0);

            if (!engine.StartSimulation(marketConfig.Name, startTime, endTime,
                    timeZone: equityInstrument.TradingHours.TimeZoneInfo))
            {
                throw new Exception("Unable To Start Simulation");
            }

            // Up to 2 s for the start, then up to 100 s while data remains; the market is stopped
            // either way.
            for (var i = 0; i < 20 && !engine.IsMarketStarted(marketConfig.Name); i++)
            {
                Thread.Sleep(100);
            }

            for (var i = 0; i < 100 && engine.IsThereMarketDataLeft(marketConfig.Name); i++)
            {
                Thread.Sleep(1000);
            }

            if (!engine.StopMarket(marketConfig.Name))
            {
                throw new Exception("Error Stopping Market");
            }

            // Both loggers are shut down first, then each gets up to 60 × 250 ms = 15 s to
            // complete.
            VeryBasicLogger.Instance.Shutdown();
            MatchingEngineLogger.Instance.Shutdown();

            for (var i = 0; i < 60 && !VeryBasicLogger.Instance.Completed; i++)
            {
                Thread.Sleep(250);
            }

            for (var i = 0; i < 60 && !MatchingEngineLogger.Instance.Completed; i++)
            {
                Thread.Sleep(250);
            }

            // A logger still running after its wait fails the run.
            if (!VeryBasicLogger.Instance.Completed)
            {
                throw new Exception("Logger Didn't Complete");
            }

            if (!MatchingEngineLogger.Instance.Completed)
            {
                throw new Exception("Matching Engine Logger Didn't Complete");
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            Console.WriteLine(e);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a bare instrument with only symbol, description and "exchange@simId" set.
    /// </summary>
    private IInstrument makeEquityInstrument(string symbol, string? secdesc, string exchange, long simId)
    {
        var equityInstrument = new Instrument
        {
            Symbol = symbol,
            SecurityDesc = secdesc,
            SecurityExchange = exchange + "@" + simId
        };


        return equityInstrument;
    }
}
