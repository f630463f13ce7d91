/*
 * Runs market simulations one after another, one for each .xlsx workbook found in a directory,
 * with a running index i used as simulation id, seed offset and exchange suffix. For each workbook
 * it reads the market name and seed, creates a market with three fixed equities, and registers
 * price-seed agents. It then registers the agent populations listed in the workbook through
 * AgentGenerators and starts the run over a fixed period. It polls the engine until the market has
 * started and its data runs out, stops the market, and waits for both singleton loggers to finish
 * before moving to the next file. Any exception ends the whole batch and makes RunSimulations
 * return false.
 */
using System;
using System.IO;
using System.Threading;
using welvoro.core.com.financial.securities;
using welvoro.engine.com.agents.helpers;
using welvoro.engine.com.agents.instutitonal;
using welvoro.engine.com.agents.marketmaker;
using welvoro.engine.com.agents.meanreversion;
using welvoro.engine.com.agents.momentum;
using welvoro.engine.com.agents.pairstrader;
using welvoro.engine.com.agents.priceseed;
using welvoro.engine.com.agents.random;
using welvoro.engine.com.main;
using welvoro.logging.com.basic;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.engine;
using welvoro.model.api.com.financial.securities;
using System.Collections.Generic;
using welvoro.collections.utils;


namespace welvoro.engine.com.simulations
{
    public class GetConfFromDir : AbstractSim
    {

        /// <summary>
        /// Holds the same directory path the base constructor received; RunSimulations reads it to
        /// find the workbooks.
        /// </summary>
        private string _configPath;
        /// <summary>
        /// Filled from the directory listing only when _configPath names an existing directory.
        /// </summary>
        private string[] _configurationFiles;
        
        public GetConfFromDir(string configFileName) : base(configFileName)
        {
            _configPath = configFileName;
        }

        public override bool RunSimulations()
        {
            try
            {
                // A plain file path is rejected because this runner expects a folder of workbooks;
                // the exception is caught below and becomes a false result.
                if (File.Exists(_configPath))
                {
                    throw new Exception("Input is a file but should be a path");
                }

                if (Directory.Exists(_configPath))
                {
                    // Only files matching *.xlsx directly in this directory are run, in the order
                    // Directory.GetFiles returns them.
                    _configurationFiles = Directory.GetFiles(_configPath,"*.xlsx");
                }

                // Simulation index: 0 for the first workbook and incremented only after a run
                // completes, so the n-th workbook uses id n-1 for its market, seed offset and
                // exchange names.
                int i = 0;
                foreach (var configurationFile in _configurationFiles)
                {

                    var reader = new ExcelConfigurationReader(configurationFile);

                    // The market name is the name column of the first entry in the SimulationName
                    // list; an empty list throws and aborts the batch.
                    var mktName = reader.GetAgentConfigurationList("SimulationName")[0]["name"];

                    var instruments = new List<IInstrument>();
                    var instrumentNames = new List<String>();
                
                    // Every workbook gets the same three equities, and only the exchange suffix
                    // changes with i: NYSE@0 for the first workbook, NYSE@1 for the second.
                    var instrument = makeEquityInstrument("ABC", null, "NYSE", i);
                    instruments.Add(instrument);
                    instrumentNames.Add(instrument.UniqueId);
                    
                    var instrument1 = makeEquityInstrument("DEF", null, "NYSE", i);
                    instruments.Add(instrument1);
                    instrumentNames.Add(instrument1.UniqueId);

                    var instrument2 = makeEquityInstrument("GHI", null, "NYSE", i);
                    instruments.Add(instrument2);
                    instrumentNames.Add(instrument2.UniqueId);

                    // The market is named from the workbook and keyed by i, with constant default
                    // latency; both loggers are enabled because the end of each run waits for them
                    // to complete.
                    var marketConfig = new welvoro.core.com.market.matching.MarketEngineConfig(mktName, i, welvoro.model.api.com.config.latency.ConstantLatencySettings.Default(), true, false);
                    marketConfig.EnableVeryBasicLogging = true;
                    marketConfig.LogMatchingEngine = true;


                    var engine = Runner.GetEngine();
                    

                    if (!engine.CreateMarketEnvironment(marketConfig, instruments))
                    {
                        throw new Exception("Unable To Create Market Environment");
                    }

                    // One dictionary per agent type, each handed to the matching AgentGenerators
                    // call together with that type's rows from the workbook.
                    var randomTraders = new Dictionary<RandomTrader, RandomTrader_ExternalConfig>();
                    var institutions = new Dictionary<LongShortInstitution, institution_ExternalConfig>();
                    var marketMakers = new Dictionary<InvMarketMaker, InvMarketMaker_ExternalConfig>();
                    var momentumTraders = new Dictionary<MomentumTrader, MomentumTrader_ExternalConfig>();
                    var meanReversionTraders= new Dictionary<MeanReversionTrader, MeanReversionTrader_ExternalConfig>();
                    var pairsTraders = new Dictionary<PairsTrader, PairsTrader_ExternalConfig>();

                    
                    var longOnlyInstitutions = new Dictionary<LongInstitution, institution_ExternalConfig>();
                    var sectorRotateInstitutions = new Dictionary<SectorRotateInstitution, institution_ExternalConfig>();
                    // The seed is the workbook's seed plus the index, so equal seeds in different
                    // workbooks still differ: seed 42 becomes 42, 43 and 44 for the first three
                    // files. The generator is stored under id i before any agent is registered.
                    var seedGenerator1 = Convert.ToInt32(reader.GetAgentConfigurationList("Random seed")[0]["seed"])+i;
                    // create random generator
                    AMRandom.Instance.CreateRandomForSim(i, seedGenerator1);

                    foreach (var instument in instruments)
                    {
                        // Each instrument gets its own price-seed agent named priceSeed-<symbol>,
                        // except one whose symbol is EVENTS. The agent is registered with the
                        // engine before its configuration is started.
                        if (instument.Symbol != "EVENTS")
                        {
                            var priceSeedConfig = new PriceSeedAgent_SimpleConfig("priceSeed-" + instument.Symbol, marketConfig.Name, i, instrumentNames, instument.Symbol);
                            var priceSeed = new PriceSeedAgent(priceSeedConfig.Name);

                            engine.RegisterAgent(priceSeed);
                            engine.StartAgent(priceSeedConfig);
                        }
                        
                    }
                    
                    //Institutions----
                    var longShortInstitutions = reader.GetAgentConfigurationList("LongShortInstitution");
                    // Each agent population is read from the workbook list of the matching name
                    // and built by AgentGenerators for this market, index and the full set of
                    // instrument ids.
                    AgentGenerators.MakeLongShortInstitutions(engine, marketConfig, i, instrumentNames, institutions, longShortInstitutions);


                    var longOnlyInst = reader.GetAgentConfigurationList("LongOnlyInstitution");
                    
                    AgentGenerators.MakeLongOnlyInstitutions(engine, marketConfig, i, instrumentNames, longOnlyInstitutions, longOnlyInst);

                    //SectorRotation Institutions
                    var sectorRotatingInstitutions = reader.GetAgentConfigurationList("SectorRotateInstitution");
                    
                    AgentGenerators.MakeSectorRotateInstitutions(engine, marketConfig, i, instrumentNames, sectorRotateInstitutions, sectorRotatingInstitutions);
                    
                    //RandomTraders---
                    var randomtraders = reader.GetAgentConfigurationList("Randomtraders");

                    AgentGenerators.MakeRandomTradersFromList(engine, marketConfig, i, instrumentNames, randomTraders, randomtraders);
                    
                    //MarketMakers--
                    
                    var marketMakersInput = reader.GetAgentConfigurationList("MarketMaker");

                    AgentGenerators.MakeMarketMakersFromList(engine, marketConfig, i, instrumentNames, marketMakers, marketMakersInput);
                    
                     //MomentumTraders
                
                    var momentumInput = reader.GetAgentConfigurationList("TrendFollowers");

                    AgentGenerators.MakeMomentumTradersFromList(engine, marketConfig, i, instrumentNames, momentumTraders, momentumInput);

                    //MeanReversionTraders
                    
                    var meanReversionInput = reader.GetAgentConfigurationList("MeanReversion");
                    
                    AgentGenerators.MakeMeanReversionTradersFromList(engine, marketConfig, i, instrumentNames, meanReversionTraders, meanReversionInput);
                    
                    //PairsTrader
                    var pairsTradingInput = reader.GetAgentConfigurationList("PairsTrader");
                    AgentGenerators.MakePairsTradersFromList(engine, marketConfig, i, instrumentNames, pairsTraders, pairsTradingInput);

                    // The simulated period is the same for every workbook, opening at 09:30 on the
                    // first day and closing at 16:00 on the last.
                    var startDate = new DateTime(2017, 08, 02, 09, 30, 0);
                       var endDate = new DateTime(2017, 10, 02, 16, 0, 0);
                
                    // The time zone comes from the first instrument's trading hours.
                    if (!engine.StartSimulation(marketConfig.Name, startDate, endDate, null, instrument.TradingHours.TimeZoneInfo))
                    {
                        throw new Exception("Unable To Start Simulation");
                    }

                    var wait = 0;
                    // Waits up to 20 polls of one second for the market to report it has started,
                    // then carries on either way.
                    while (wait < 20 && !engine.IsMarketStarted(marketConfig.Name))
                    {
                        Thread.Sleep(1000);
                        wait++;
                    }

                    wait = 0;
                    // Lets the run proceed while market data remains, polling every 10 seconds for
                    // at most 100 polls (about 1000 seconds). After that the market is stopped
                    // whether or not data is left.
                    while (wait < 100 && engine.IsThereMarketDataLeft(marketConfig.Name))
                    {
                        Thread.Sleep(10000);
                        wait++;
                    }

                    if (!engine.StopMarket(marketConfig.Name))
                    {
                        throw new Exception("Error Stopping Market");
                    }

                    // Both loggers are told to shut down once the market has stopped. Each then
                    // gets up to 60 polls of 5 seconds, about 300 seconds, to report Completed.
                    VeryBasicLogger.Instance.Shutdown();
                    MatchingEngineLogger.Instance.Shutdown();

                    wait = 0;
                    while (wait < 60 && !VeryBasicLogger.Instance.Completed)
                    {
                        Thread.Sleep(5000);
                        wait++;
                    }
                    wait = 0;
                    while (wait < 60 && !MatchingEngineLogger.Instance.Completed)
                    {
                        Thread.Sleep(5000);
                        wait++;
                    }
                    
                    // A logger that has not finished by then aborts the batch, so later workbooks
                    // are not run.
                    if (!VeryBasicLogger.Instance.Completed)
                    {
                        throw new Exception("Logger Didn't Complete");
                    }

                    if (!MatchingEngineLogger.Instance.Completed)
                    {
                        throw new Exception("Matching Engine Logger Didn't Complete");
                    }

                    // Advanced only here, after a clean finish; any failure earlier in the loop
                    // leaves through the catch.
                    i++;

                }
            }
            catch (Exception e)
            {
                // Writes both the message and the full exception text with stack trace to the
                // console; false tells the caller the batch did not complete.
                Console.WriteLine(e.Message);
                Console.WriteLine(e);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Builds a bare equity whose exchange carries the simulation id after an @: NYSE with
        /// simId 2 gives NYSE@2.
        /// </summary>
        private IInstrument makeEquityInstrument(string symbol, string secdesc, string exchange, long simId)
        {
            var instrument = new Instrument()
            {
                Symbol = symbol,
                SecurityDesc = secdesc,
                SecurityExchange = exchange+"@"+simId
            };

            return instrument;
        }
    }
}
