/*
 * Runs a single market simulation from one .xlsx workbook, using a caller-supplied simulation id
 * and instrument list. The constructor records the options and turns RabbitMQ on only when both
 * host and queue are given. RunSimulations reads the market name, dates and seed from the
 * workbook, builds the market, optionally attaches an external market RPC client, registers
 * price-seed agents and every listed agent population, and starts the run. It then waits for
 * either the RPC side to signal the end or the market data to run out, stops the market, and waits
 * for both loggers to finish. Any failure is printed and reported as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using welvoro.collections.utils;
using welvoro.core.com.ExternalRPCMarket;
using welvoro.core.com.financial.securities;
using welvoro.engine.com.agents.helpers;
using welvoro.engine.com.agents.instutitonal;
using welvoro.engine.com.agents.marketmaker;
using welvoro.engine.com.agents.meanreversion;
using welvoro.engine.com.agents.momentum;
using welvoro.engine.com.agents.pairstrader;
using welvoro.engine.com.agents.priceseed;
using welvoro.engine.com.main;
using welvoro.logging.com.basic;
using welvoro.model.api.com.engine;
using welvoro.model.api.com.financial.securities;
using welvoro.engine.com.agents.intraday.momentum;
using welvoro.engine.com.agents.intraday.reversion;
using welvoro.engine.com.agents.intraday.random;
using welvoro.engine.com.agents.intraday;


namespace welvoro.engine.com.simulations
{
    public class RunConfFromFile : AbstractSim
    {

        /// <summary>
        /// Simulation id shared by the market, the random generator, the RPC client and the
        /// exchange suffix of each instrument.
        /// </summary>
        private int _simId;
        private string _configPath;
        private string[] _configurationFiles;
        private DateTime _startDate;
        private DateTime _endDate;
        /// <summary>
        /// Symbols to create as equities, giving one instrument and one price-seed agent per entry.
        /// </summary>
        private List<string> _instruments;
        private string _rabbitMQHost;
        private string _rabbitMQQueue;
        private bool _throttleLogger;
        /// <summary>
        /// Not a constructor argument: derived there, and true only when host and queue are both
        /// non-empty.
        /// </summary>
        private bool _useRabbitMQ;
        /// <summary>
        /// Requests a simulated RPC client driven by this simulation's random generator; it has no
        /// effect when RabbitMQ is in use.
        /// </summary>
        private bool _useSimulatedRPCClient;

        public RunConfFromFile(string configFileName, int simId, List<string> instruments, string rabbitMQHost="", string rabbitMQQueue = "" , bool useSimulatedRPCClient = false,  bool throttleLogger = false) : base(configFileName)
        {
            _configPath = configFileName;
            _simId = simId;
            _instruments = instruments;
            _rabbitMQHost = rabbitMQHost;
            _rabbitMQQueue = rabbitMQQueue;
            _throttleLogger = throttleLogger;
            _useSimulatedRPCClient = useSimulatedRPCClient;

            // A null or empty host or queue leaves RabbitMQ off, so the default values of the
            // optional parameters mean no RabbitMQ.
            if (!string.IsNullOrEmpty(_rabbitMQHost) && !string.IsNullOrEmpty(_rabbitMQQueue))
            {
                _useRabbitMQ = true;
            }
        }

        /*
         * Looks for specified configuration xlsx in specified place
         * Updated for cleaner implementation and adding seperate start and end dates per simulation in configuration
         * 
         * @return A bool for whether the simulation has failed or not 
         */

        public override bool RunSimulations()
        {
            try
            {
                // A missing file, or a path that is a directory, falls to the else branch, whose
                // exception the catch turns into false.
                if (File.Exists(_configPath))
                {
                    var i = _simId;

                    var reader = new ExcelConfigurationReader(_configPath);

                    var mktName = reader.GetAgentConfigurationList("SimulationName")[0]["name"];
                    
                    var dates = reader.GetAgentConfigurationList("SimulationDates");

                    // Each date is one comma-separated field holding year, month, day, hour,
                    // minute and second in that order. Fewer than six parts, or a part that is not
                    // an integer, throws and the run returns false; extra parts are ignored.
                    var startDates = dates[0]["StartDate"].Split(",").ToList();
                    var endDates = dates[0]["EndDate"].Split(",").ToList();
    
                    // The six parts map straight onto DateTime(year, month, day, hour, minute,
                    // second); an impossible value such as month 13 throws
                    // ArgumentOutOfRangeException.
                    _startDate = new DateTime(Convert.ToInt32(startDates[0]),Convert.ToInt32(startDates[1]),Convert.ToInt32(startDates[2]),Convert.ToInt32(startDates[3]),Convert.ToInt32(startDates[4]),Convert.ToInt32(startDates[5]));
                    _endDate = new DateTime(Convert.ToInt32(endDates[0]),Convert.ToInt32(endDates[1]),Convert.ToInt32(endDates[2]),Convert.ToInt32(endDates[3]),Convert.ToInt32(endDates[4]),Convert.ToInt32(endDates[5]));

                    var instruments = new List<IInstrument>();
                    var instrumentNames = new List<String>();
                    // Starts as an empty Instrument so the variable is assigned even when the list
                    // is empty. After the loop it holds the last instrument created, whose trading
                    // hours later supply the time zone.
                    IInstrument instrument = new Instrument();

                    foreach (var instrumentName in _instruments)
                    {
                        instrument = makeEquityInstrument(instrumentName,
                            null, "NYSE", i);
                        instruments.Add(instrument);
                        instrumentNames.Add(instrument.UniqueId);
                    }


                    // The market is named from the workbook and keyed by simulation id i; both
                    // loggers are enabled because the end of the run waits for them to complete.
                    var marketConfig = new welvoro.core.com.market.matching.MarketEngineConfig(mktName, i, welvoro.model.api.com.config.latency.ConstantLatencySettings.Default(), false, true);
                    marketConfig.EnableVeryBasicLogging = true;
                    marketConfig.LogMatchingEngine = true;
                    // Throttling is only ever switched on here; when the option is off, the config
                    // keeps whatever default MarketEngineConfig sets.
                    if (_throttleLogger)
                    {
                        marketConfig.ThrottleLogger = true;
                    }
                    
                    var engine = Runner.GetEngine();
                    

                    if (!engine.CreateMarketEnvironment(marketConfig, instruments))
                    {
                        throw new Exception("Unable To Create Market Environment");
                    }

                    // One dictionary per agent type, each handed to the matching AgentGenerators
                    // call together with that type's rows from the workbook.
                    var institutions = new Dictionary<LongShortInstitution, institution_ExternalConfig>();
                    var marketMakers = new Dictionary<InvMarketMaker, InvMarketMaker_ExternalConfig>();
                    var pairsTraders = new Dictionary<PairsTrader, PairsTrader_ExternalConfig>();

                    
                    var longOnlyInstitutions = new Dictionary<LongInstitution, institution_ExternalConfig>();
                    var sectorRotateInstitutions = new Dictionary<SectorRotateInstitution, institution_ExternalConfig>();
                    var openingRangeTrendTraders = new Dictionary<OpeningRangeTrend, IntradayTrader_ExternalConfig>();
                    var aggressorTrendTraders = new Dictionary<AggressorTrend, IntradayTrader_ExternalConfig>();
                    var breakoutTrendTraders = new Dictionary<BreakoutTrend, IntradayTrader_ExternalConfig>();
                    var highLowTrendTraders = new Dictionary<HighLowTrend, IntradayTrader_ExternalConfig>();
                    var dailyReversionTraders = new Dictionary<DailyReversion, IntradayTrader_ExternalConfig>();
                    var pullBackReversionTraders = new Dictionary<PullbackReversion, IntradayTrader_ExternalConfig>();
                    var rsiReversionTraders = new Dictionary<RsiReversion, IntradayTrader_ExternalConfig>();
                    var scalperReversionTraders = new Dictionary<ScalperReversion, IntradayTrader_ExternalConfig>();
                    var zeroInfoTraders = new Dictionary<ZeroInfoTrader, IntradayTrader_ExternalConfig>();
                    var chockTrader = new Dictionary<ChokInstitution, institution_ExternalConfig>();
                    var harkBrokerRobot = new Dictionary<HarkBrokerInstitution, harkBrokerInstitution_ExternalConfig>();
                    var dividendInvestor = new Dictionary<DividendLongShortInstitution, dividendInstitution_ExternalConfig>();
                    // The seed is used as read, without adding the simulation id, so runs under
                    // different ids with the same workbook seed get the same seed. The generator
                    // is then stored under id i.
                    var seedGenerator = Convert.ToInt32(reader.GetAgentConfigurationList("Random seed")[0]["seed"]);
                    // create random generator
                    AMRandom.Instance.CreateRandomForSim(i, seedGenerator);

                    // check the status of external rpc
                    if (_useRabbitMQ)
                    {
                        // RabbitMQ takes precedence over the simulated client when both are
                        // requested; the client is registered under this simulation id.
                        var host = _rabbitMQHost;
                        var queue = _rabbitMQQueue;
                        ExternalMarketRPCData.Instance.CreateExternalMarketRpcForSim(i, host, queue);
                    }
                    else if(_useSimulatedRPCClient)
                    {
                        // The simulated client receives this simulation's random generator, so it
                        // depends on CreateRandomForSim having run just above.
                        ExternalMarketRPCData.Instance.CreateExternalMarketRpcForSim(i, AMRandom.Instance.GetRandomForSim(i));
                    }


                    // Each instrument gets a price-seed agent named priceSeed-<symbol>, registered
                    // before its configuration is started, except one whose symbol is EVENTS.
                    foreach (var instument in instruments)
                    {
                        if (instument.Symbol != "EVENTS")
                        {
                            var priceSeedConfig = new PriceSeedAgent_SimpleConfig("priceSeed-" + instument.Symbol,
                                marketConfig.Name, i, instrumentNames, instument.Symbol);
                            var priceSeed = new PriceSeedAgent(priceSeedConfig.Name);

                            engine.RegisterAgent(priceSeed);
                            engine.StartAgent(priceSeedConfig);
                        }
                    }
                    
                    //Institutions----
                    var longShortInstitutions = reader.GetAgentConfigurationList("LongShortInstitution");
                    // Each agent population is read from the workbook list of the matching name
                    // and built by AgentGenerators for this market, id and the full set of
                    // instrument ids.
                    AgentGenerators.MakeLongShortInstitutions(engine, marketConfig, i, instrumentNames, institutions, longShortInstitutions);

                    var longOnlyInst = reader.GetAgentConfigurationList("LongOnlyInstitution");
                    
                    AgentGenerators.MakeLongOnlyInstitutions(engine, marketConfig, i, instrumentNames, longOnlyInstitutions, longOnlyInst);

                    //SectorRotation Institutions
                    var sectorRotateInst = reader.GetAgentConfigurationList("SectorRotateInstitution");
                    
                    AgentGenerators.MakeSectorRotateInstitutions(engine, marketConfig, i, instrumentNames, sectorRotateInstitutions, sectorRotateInst);

                    //Market Makers--
                    
                    var marketMakersInput = reader.GetAgentConfigurationList("MarketMaker");

                    AgentGenerators.MakeMarketMakersFromList(engine, marketConfig, i, instrumentNames, marketMakers, marketMakersInput);
                    
                    //PairsTrader
                    var pairsTradingInput = reader.GetAgentConfigurationList("PairsTrader");
                    AgentGenerators.MakePairsTradersFromList(engine, marketConfig, i, instrumentNames, pairsTraders, pairsTradingInput);
                    
                    //Intraday MomentumTraders
                    var openingRangeTrendTradersInputs = reader.GetAgentConfigurationList("OpeningRangeTrend");
                    // Intraday trend, reversion and zero-information traders follow, each built
                    // from its own workbook list in the same way.
                    AgentGenerators.MakeOpeningRangeTrendTraderFromList(engine, marketConfig, i, instrumentNames, openingRangeTrendTraders, openingRangeTrendTradersInputs);
                    var aggressorTrendTradersInputs = reader.GetAgentConfigurationList("AggressorTrend");
                    AgentGenerators.MakeAggressorTrendTraderFromList(engine, marketConfig, i, instrumentNames, aggressorTrendTraders, aggressorTrendTradersInputs);
                    var breakoutTrendTradersInputs = reader.GetAgentConfigurationList("BreakoutTrend");
                    AgentGenerators.MakeBreakoutTrendTraderFromList(engine, marketConfig, i, instrumentNames, breakoutTrendTraders, breakoutTrendTradersInputs);
                    var highLowTrendTradersInputs = reader.GetAgentConfigurationList("HighLowTrend");
                    AgentGenerators.MakeHighLowTrendTraderFromList(engine, marketConfig, i, instrumentNames, highLowTrendTraders, highLowTrendTradersInputs);
                    
                    //Intraday ReversionTraders
                    var dailyReversionTradersInputs = reader.GetAgentConfigurationList("DailyReversion");
                    AgentGenerators.MakeDailyReversionTraderFromList(engine, marketConfig, i, instrumentNames, dailyReversionTraders, dailyReversionTradersInputs);
                    var pullBackReversionTradersInputs = reader.GetAgentConfigurationList("PullbackReversion");
                    AgentGenerators.MakePullbackReversionTraderFromList(engine, marketConfig, i, instrumentNames, pullBackReversionTraders, pullBackReversionTradersInputs);
                    var rsiReversionTradersInputs = reader.GetAgentConfigurationList("RsiReversion");
                    AgentGenerators.MakeRsiReversionTraderFromList(engine, marketConfig, i, instrumentNames, rsiReversionTraders, rsiReversionTradersInputs);
                    var scalperReversionTradersInputs = reader.GetAgentConfigurationList("ScalperReversion");
                    AgentGenerators.MakeScalperReversionTraderFromList(engine, marketConfig, i, instrumentNames, scalperReversionTraders, scalperReversionTradersInputs);
                    
                    //Intraday Random
                    var zeroInfoTradersInputs = reader.GetAgentConfigurationList("ZeroInfo");
                    AgentGenerators.MakeZeroInfoTraderFromList(engine, marketConfig, i, instrumentNames, zeroInfoTraders, zeroInfoTradersInputs);

                    // Institutions
                    var chockInputs = reader.GetAgentConfigurationList("Chock");
                    AgentGenerators.MakeChockInstitutions(engine, marketConfig, i, instrumentNames, chockTrader, chockInputs);

                    // check the status of external rpc
                    if (_useRabbitMQ ||_useSimulatedRPCClient )
                    {
                        // hark broker institution
                        var harkBrokerInputs = reader.GetAgentConfigurationList("HarkBrokerInstitution");
                        // HarkBroker and dividend institutions are created only when an external
                        // RPC client was set up above for this simulation id.
                        AgentGenerators.MakeHarkBrokerInstitutions(engine, marketConfig, i, instrumentNames,
                            harkBrokerRobot, harkBrokerInputs);

                        // dividend investor
                        var dividendInputs = reader.GetAgentConfigurationList("DividendInstitution");
                        AgentGenerators.MakeDividendLongShortInstitutions(engine, marketConfig, i, instrumentNames,
                            dividendInvestor, dividendInputs);
                    }
                    
                    // Prints the simulation id, workbook path and parsed dates before starting, so
                    // a wrong date field is visible in the console.
                    Console.Write("starting simulation {0}. configuration {1}, start date: {2} end date: {3}\n", i, _configPath, _startDate, _endDate);

                    // The time zone comes from the last instrument built in the loop, or from the
                    // empty placeholder when the instrument list is empty.
                    if (!engine.StartSimulation(marketConfig.Name, _startDate, _endDate, null, instrument.TradingHours.TimeZoneInfo))
                    {
                        throw new Exception("Unable To Start Simulation");
                    }

                    var wait = 0;
                    // Up to 60 polls of one second for the market to report it has started; the
                    // run continues even if it never does.
                    while (wait < 60 && !engine.IsMarketStarted(marketConfig.Name))
                    {
                        Thread.Sleep(1000); 
                        wait++;
                    }
                    
                    // Experiment and test for external sim
                    wait = 0;
                    // With RabbitMQ the run ends when the RPC client for this id sets EndSim;
                    // otherwise it ends when the market has no data left. Both loops poll once a
                    // minute for at most 35000 polls, roughly 24 days.
                    if (_useRabbitMQ)
                    {
                        while (!ExternalMarketRPCData.Instance.GetExternalMarketRpcForSim(_simId).EndSim && wait < 35000)
                        {
                            Thread.Sleep(60000);
                            wait++;
                        }

                        // The RabbitMQ client is closed before the market is stopped.
                        ExternalMarketRPCData.Instance.GetExternalMarketRpcForSim(_simId).Close();
                    }
                    else
                    {
                        while ( wait < 35000 && engine.IsThereMarketDataLeft(marketConfig.Name))
                        {
                            Thread.Sleep(60000);
                            wait++;
                        }
                    }
                    

                    // Reached after either loop exits, including on timeout, so the market is
                    // stopped whether or not the run finished on its own.
                    if (!engine.StopMarket(marketConfig.Name))
                    {
                        throw new Exception("Error Stopping Market");
                    }

                    // After shutdown, each logger gets up to 60 polls of 5 seconds, about 300
                    // seconds, to report Completed; a logger still running then makes the run
                    // fail.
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
                    
                    if (!VeryBasicLogger.Instance.Completed)
                    {
                        throw new Exception("Logger Didn't Complete");
                    }

                    if (!MatchingEngineLogger.Instance.Completed)
                    {
                        throw new Exception("Matching Engine Logger Didn't Complete");
                    }

                    Console.Write("Simulation ended\n");
                }
                else
                {
                    // Reached when the path is a directory or does not exist.
                    throw new Exception(_configPath + " not found");
                }
            }
            catch (Exception e)
            {
                // Prints the message and the full exception with stack trace; the false result is
                // the only failure signal the caller receives.
                Console.WriteLine(e.Message);
                Console.WriteLine(e);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Builds a bare equity whose exchange is suffixed with the simulation id: symbol XYZ with
        /// simId 7 gets exchange NYSE@7.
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
