/*
 * Runs a two-instrument simulation whose agents and seed come from an Excel configuration file.
 * The steps run in order: create the market for ABC and DEF, read the seed from the "Random seed"
 * sheet and seed AMRandom, start one price seed agent per instrument, build random traders and
 * inventory market makers through AgentGenerators from the "Randomtraders" and "MarketMaker"
 * lists, and run over a fixed five-day window. The shutdown then matches the other test
 * simulations: wait for start, wait while data remains, stop the market and wait for both loggers.
 * Any exception, including one from reading the file, is printed and turns into a false result.
 */
using welvoro.collections.utils;
using welvoro.core.com.engine;
using welvoro.core.com.financial.securities;
using welvoro.core.com.market.matching;
using welvoro.engine.com.agents.helpers;
using welvoro.engine.com.agents.marketmaker;
using welvoro.engine.com.agents.priceseed;
using welvoro.engine.com.agents.random;
using welvoro.engine.com.main;
using welvoro.logging.com.basic;
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.simulations.tests;

public class TestMarketMaker : AbstractSim
{
    /// <summary>
    /// Kept because the Excel reader is created inside RunSimulations, not in the constructor.
    /// </summary>
    private string _configFileName;

    public TestMarketMaker(string configFileName) : base(configFileName)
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

            // Both instruments share the exchange "NYSE@1", and their ids go into the list every
            // agent config receives.
            var firstEquityInstrument = makeEquityInstrument("ABC", null, "NYSE", simId);
            instruments.Add(firstEquityInstrument);
            instrumentIds.Add(firstEquityInstrument.UniqueId);
            var secondEquityInstrument = makeEquityInstrument("DEF", null, "NYSE", simId);
            instruments.Add(secondEquityInstrument);
            instrumentIds.Add(secondEquityInstrument.UniqueId);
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

            // Passed to AgentGenerators together with the configuration lists.
            var randomTraderConfigs = new Dictionary<RandomTrader, RandomTrader_ExternalConfig>();
            var marketMakerConfigs = new Dictionary<InvMarketMaker, InvMarketMaker_ExternalConfig>();

            var config = new ExcelConfigurationReader(_configFileName);
            // Takes the "seed" cell of the first row in the "Random seed" list and adds simId, so
            // a seed of 100 becomes 101. A value Convert.ToInt32 cannot parse throws and ends the
            // run with false.
            var masterSeed = Convert.ToInt32(config.GetAgentConfigurationList("Random seed")[0]["seed"]) + simId;
            // Seeded before any agent is started below.
            AMRandom.Instance.CreateRandomForSim(simId, masterSeed);
            foreach (var instrument in instruments)
            {
                // Neither ABC nor DEF is "EVENTS", so both get a price seed agent here.
                if (instrument.Symbol != "EVENTS")
                {
                    // The name includes the symbol, giving "priceSeed-ABC" and "priceSeed-DEF".
                    var marketConfig_priceSeedAgent = new PriceSeedAgent_SimpleConfig("priceSeed-" + instrument.Symbol, marketConfig.Name, simId, instrumentIds, instrument.Symbol);
                    var priceSeedAgent = new PriceSeedAgent(marketConfig_priceSeedAgent.Name);
                    engine.RegisterAgent(priceSeedAgent);
                    engine.StartAgent(marketConfig_priceSeedAgent);
                }
            }
            // List names must match the workbook exactly, including case.
            var randomTradersConfigurationList = config.GetAgentConfigurationList("Randomtraders");

            AgentGenerators.MakeRandomTradersFromList(engine, marketConfig, simId, instrumentIds, randomTraderConfigs,
                randomTradersConfigurationList);

            var marketMakerConfigurationList = config.GetAgentConfigurationList("MarketMaker");

            AgentGenerators.MakeMarketMakersFromList(engine, marketConfig, simId, instrumentIds, marketMakerConfigs,
                marketMakerConfigurationList);


            // Five trading days, Monday morning to Friday close, in the first instrument's time
            // zone.
            var startTime = new DateTime(2017, 10, 2, 9, 30, 0);
            var endTime = new DateTime(2017, 10, 6, 16, 00, 0);

            if (!engine.StartSimulation(marketConfig.Name, startTime, endTime,
                    timeZone: firstEquityInstrument.TradingHours.TimeZoneInfo))
            {
                throw new Exception("Unable To Start Simulation");
            }

            // Up to 2 s for the market to start, then up to 100 s while data remains, before the
            // stop.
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

            // Both loggers are shut down first, then each gets up to 15 s to complete; either one
            // still running fails the run.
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
