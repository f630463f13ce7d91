/*
 * Runs a fixed simulation with one instrument, one Test1_MarketMaker and one Test1_PriceTaker
 * against the shared engine. The steps run in order: build the market environment, seed AMRandom,
 * register and start the agents, and start the simulation over a fixed date window. It then polls
 * until the market has started and until market data runs out, stops the market, and shuts down
 * and waits for both loggers. Any failure along the way becomes an exception, is printed, and
 * makes RunSimulations return false. The config file name goes only to the base class.
 */
using welvoro.collections.utils;
using welvoro.core.com.engine;
using welvoro.core.com.financial.securities;
using welvoro.core.com.market.matching;
using welvoro.engine.com.agents.test;
using welvoro.engine.com.main;
using welvoro.logging.com.basic;
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.simulations.tests;

public class TestMakerTaker : AbstractSim
{
    public TestMakerTaker(string configFileName) : base(configFileName)
    {
    }

    public override bool RunSimulations()
    {
        try
        {
            // simId 1 tags the exchange name, the market config, the random seeding and every
            // agent config.
            var simId = 1;
            var engineName = "Sim";

            var instruments = new List<IInstrument>();
            var instrumentIds = new List<string>();

            // The exchange becomes "NYSE@1", tying the instrument to this simId.
            var equityInstrument = makeEquityInstrument("GOOG", null, "NYSE", simId);
            instruments.Add(equityInstrument);
            instrumentIds.Add(equityInstrument.UniqueId);

            // Set Up Market Environment

            var marketConfig = new MarketEngineConfig(engineName, simId, ConstantLatencySettings.Default(), false);
            // These two flags match the two loggers that are shut down and awaited at the end.
            marketConfig.EnableVeryBasicLogging = true;
            marketConfig.LogMatchingEngine = true;

            var engine = Runner.GetEngine();

            if (!engine.CreateMarketEnvironment(marketConfig, instruments))
            {
                throw new Exception("Unable To Create Market Environment");
            }

            // A fixed seed set before any agent starts, so the agents' HandleStart finds a
            // generator for this simId.
            var masterSeed = 12345;
            AMRandom.Instance.CreateRandomForSim(simId, masterSeed);

            var numMarketMakers = 1;
            var marketMakerConfigs = new Dictionary<Test1_MarketMaker, Test1_SimpleConfig>();

            for (var i = 0; i < numMarketMakers; i++)
            {
                // The agent takes the config's name ("MM-0"), so its timer id becomes
                // "MM-0-TheoPriceUpdate".
                var config = new Test1_SimpleConfig("MM-" + i, marketConfig.Name, simId, instrumentIds);
                var marketMaker = new Test1_MarketMaker(config.Name);
                marketMakerConfigs.Add(marketMaker, config);
                // Registered before being started with its config, the same order used for the
                // price taker.
                engine.RegisterAgent(marketMaker);
                engine.StartAgent(config);
            }

            var numPriceTakers = 1;
            var priceTakerConfigs = new Dictionary<Test1_PriceTaker, Test1_SimpleConfig>();
            for (var i = 0; i < numPriceTakers; i++)
            {
                var config = new Test1_SimpleConfig("PT-" + i, marketConfig.Name, simId, instrumentIds);
                var priceTaker = new Test1_PriceTaker(config.Name);
                priceTakerConfigs.Add(priceTaker, config);
                engine.RegisterAgent(priceTaker);
                engine.StartAgent(config);
            }

            // The simulated window runs in the instrument's trading-hours time zone, passed below.
            var startTime = new DateTime(2017, 10, 2, 9, 30, 0);
            var endTime = new DateTime(2017, 10, 16, 16, 00, 0);

            if (!engine.StartSimulation(marketConfig.Name, startTime, endTime,
                    timeZone: equityInstrument.TradingHours.TimeZoneInfo))
            {
                throw new Exception("Unable To Start Simulation");
            }

            // Waits at most 20 × 100 ms = 2 s for the market to start, then carries on whether it
            // started or not.
            for (var i = 0; i < 20 && !engine.IsMarketStarted(marketConfig.Name); i++)
            {
                Thread.Sleep(100);
            }

            // Waits at most 100 × 1 s while data remains, then stops the market regardless.
            for (var i = 0; i < 100 && engine.IsThereMarketDataLeft(marketConfig.Name); i++)
            {
                Thread.Sleep(1000);
            }

            if (!engine.StopMarket(marketConfig.Name))
            {
                throw new Exception("Error Stopping Market");
            }

            // Both loggers are told to shut down before either is awaited, so they finish in
            // parallel.
            VeryBasicLogger.Instance.Shutdown();
            MatchingEngineLogger.Instance.Shutdown();

            // Each logger gets up to 60 × 250 ms = 15 s to report completion.
            for (var i = 0; i < 60 && !VeryBasicLogger.Instance.Completed; i++)
            {
                Thread.Sleep(250);
            }

            for (var i = 0; i < 60 && !MatchingEngineLogger.Instance.Completed; i++)
            {
                Thread.Sleep(250);
            }

            // Checked after both waits; a logger still running fails the run.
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
