/*
 * Holds two institutional agents that differ only in their portfolio type and cadence range, plus
 * the config class they share. For each agent, the host sets Manager and EventsHandler, then calls
 * init to subscribe HandleStart and LogOnMarketOpen. When OnStart fires, HandleStart
 * pattern-matches institution_ExternalConfig and funds the inventory. It gets a Random keyed by
 * the matching market ID, draws a cadence, builds the portfolio, and then hands it that same
 * Random. institution_ExternalConfig is also the type that ChokInstitution and
 * SectorRotateInstitution accept, so changes to its keys affect all four agents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvoro.collections.utils;
using welvoro.core.com.agent.valuation;
using welvoro.core.com.ExternalRPCMarket;
using welvoro.engine.com.agents.helpers;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.execution;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.events;
namespace welvoro.engine.com.agents.instutitonal
{
    /// <summary>
    /// A long-only agent built on RandomLongOnlyPortfolio. Its only per-bar work is forwarding
    /// market-open timestamps to the base loggers.
    /// </summary>
    public class LongInstitution : AMAgent
    {
        #region Fields
        private String _name;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _eventsHandler;

        private bool _initialized;

        private Random _random;

        private RandomLongOnlyPortfolio _portfolio;
        
        #endregion
        public LongInstitution(String name)
        {
            this._name=name;
        }
        public String Name 
        {
            get { return _name; }
            set { _name = value; }
        }
        public AMAgentManager Manager 
        {
            get { return _manager; }
            set { _manager = value; }
        }
        public AMAgentEventsHandler EventsHandler 
        {
            get { return _eventsHandler; }
            set { _eventsHandler = value; }
        }

        public bool Initialized 
        {
            get { return _initialized; }
            set { _initialized = value; }
        }

        
        /// <summary>
        /// Requires EventsHandler to be set. A failed subscription is printed and rethrown rather
        /// than reported through the return value.
        /// </summary>
        public bool init()
        {
            
            //some things for logging
            try
            {
                _eventsHandler.OnStart += new EventHandler<ConfigEventArgs>(this.HandleStart);
                _eventsHandler.OnMarketOpen += new EventHandler<InstrumentEventArgs>(LogOnMarketOpen);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        
            return true;
        }

        public void LogOnMarketOpen(object sender, InstrumentEventArgs e)
        {
            _manager.ProcessBaseLoggers(e.Timestamp);
        }

        public void HandleStart(object sender, ConfigEventArgs config)
        {
            // Configs of any other type, including the dividend and broker configs, throw.
            if(config.Config is institution_ExternalConfig c)
            {
                var parameter = (ValueTuple<int,int>) c.ForecastRange;
                var execParameter = (ValueTuple<int,int>) c.ExecutionRange;
                var sizeParameter = (ValueTuple<double,double>) c.SizeRange;
                _manager.Inventory.InitializeAccount(c.InitialAgentCash);
                /*Since we trade on deltas all these trades are passive, some less passive than others*/
                var sizingPallet = c.ExeEnum;
                var defaultVol = c.DefaultVol;
                var entryThreshold = c.EntryThreshold;
                this._random = AMRandom.Instance.GetRandomForSim((int)c.MatchingMarketID);
                // Next(5) gives 0 to 4, a narrower cadence range than the long/short and sector
                // agents use. Because the draw advances the Random before SetRandom, reordering
                // these lines changes the portfolio's random stream.
                var cadence = _random.Next(5);
                _portfolio = new RandomLongOnlyPortfolio(_manager, _eventsHandler, parameter,execParameter,
                    sizeParameter,sizingPallet,entryThreshold,defaultVol,cadence);
                _portfolio.SetRandom(_random);
                
            }
            else
            {
                throw new Exception("Incorrect Configuration Type");
            }
        }
    }
    /// <summary>
    /// Identical to LongInstitution except for RandomLongShortPortfolio and a cadence drawn from 0
    /// to 19.
    /// </summary>
    public class LongShortInstitution : AMAgent
    {
        #region Fields
        private String _name;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _eventsHandler;

        private bool _initialized;

        private Random _random;

        private RandomLongShortPortfolio _portfolio;
        
        #endregion
        public LongShortInstitution(String name)
        {
            this._name=name;
        }
        public String Name 
        {
            get { return _name; }
            set { _name = value; }
        }
        public AMAgentManager Manager 
        {
            get { return _manager; }
            set { _manager = value; }
        }
        public AMAgentEventsHandler EventsHandler 
        {
            get { return _eventsHandler; }
            set { _eventsHandler = value; }
        }

        public bool Initialized 
        {
            get { return _initialized; }
            set { _initialized = value; }
        }

        
        public bool init()
        {
            
            //some things for logging
            try
            {
                _eventsHandler.OnStart += new EventHandler<ConfigEventArgs>(this.HandleStart);
                _eventsHandler.OnMarketOpen += new EventHandler<InstrumentEventArgs>(LogOnMarketOpen);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        
            return true;
        }

        public void LogOnMarketOpen(object sender, InstrumentEventArgs e)
        {
            _manager.ProcessBaseLoggers(e.Timestamp);
        }
        
        public void HandleStart(object sender, ConfigEventArgs config)
        {
            if(config.Config is institution_ExternalConfig c)
            {
                var parameter = (ValueTuple<int,int>) c.ForecastRange;
                var execParameter = (ValueTuple<int,int>) c.ExecutionRange;
                var sizeParameter = (ValueTuple<double,double>) c.SizeRange;
                _manager.Inventory.InitializeAccount(c.InitialAgentCash);
                /*Since we trade on deltas all these trades are passive, some less passive than others*/
                var sizingPallet = c.ExeEnum;
                var defaultVol = c.DefaultVol;
                var entryThreshold = c.EntryThreshold;
                 this._random = AMRandom.Instance.GetRandomForSim((int)c.MatchingMarketID);
                // For example, a draw of 7 becomes the cadence argument. The next value the
                // portfolio draws is the one after it in the same stream.
                var cadence = _random.Next(20);
                _portfolio = new RandomLongShortPortfolio(_manager, _eventsHandler, parameter,execParameter,
                    sizeParameter,sizingPallet,entryThreshold,defaultVol,cadence);
                _portfolio.SetRandom(_random);
                
                
            }
            else
            {
                throw new Exception("Incorrect Configuration Type");
            }
        }
    }
    
    /// <summary>
    /// Holds the settings for the long, long/short, sector-rotation and Chok agents. The public
    /// fields carry the trading parameters. The private fields with getter-only properties carry
    /// identity, subscriptions, latency and behaviour flags, and are fixed once the constructor
    /// runs.
    /// </summary>
    public class institution_ExternalConfig : IAgentConfig, IAMConfig
    {
        public double EntryThreshold;
        public (int, int) ForecastRange;
        public (int, int) ExecutionRange;
        public (double, double) SizeRange;
        public ExecutionAlgoEnum[] ExeEnum;
        public double InitialAgentCash;
        public double DefaultVol;
        
        private long _matchingMarketId;
        
        private string _name;
        
        private string _matchingMarketName;
        
        private bool _handlePassiveOnSet;
        
        private List<string> _subcriberIDs;
        
        private bool _baseLogger;
        
        private bool _useBatchPassives;
        
        private bool _isStandardAgent;
        
        private AMLatencySettings _latencySettings;

        private bool _applyAgentLatency;
        

        /// <summary>
        /// Read once from a string key-value table; every key read here must be present.
        /// </summary>
        public institution_ExternalConfig(string matchingMarketName, long matchingMarketId, List<string> subcriberIDs,
            Dictionary<string, string> externalConfig)
        {
            _name = externalConfig["name"];
            _matchingMarketName = matchingMarketName;
            _matchingMarketId = matchingMarketId;
            _subcriberIDs = subcriberIDs;
            // One chained assignment sets all five flags to true. Only EnableVeryBasicLogging can
            // be changed afterwards.
            _handlePassiveOnSet = _baseLogger = _useBatchPassives = _isStandardAgent = _applyAgentLatency = true;
            // A missing key throws KeyNotFoundException, and a non-numeric value throws
            // FormatException, so a bad table fails at construction rather than at start.
            EntryThreshold = Convert.ToDouble(externalConfig["entryThreshold"]);
            ForecastRange = (Convert.ToInt32(externalConfig["forecastMin"]), Convert.ToInt32(externalConfig["forecastMax"]));
            ExecutionRange = (Convert.ToInt32(externalConfig["executionMin"]), Convert.ToInt32(externalConfig["executionMax"]));
            SizeRange = (Convert.ToDouble(externalConfig["sizeMin"]), Convert.ToDouble(externalConfig["sizeMax"]));
            DefaultVol = Convert.ToDouble(externalConfig["defaultVol"]);
            // This is the cash that each agent's HandleStart passes to
            // Inventory.InitializeAccount.
            InitialAgentCash = Convert.ToDouble(externalConfig["initialCash"]);
            // The palette is a comma-separated list of algorithm names, e.g. "Passive, VeryPassive".
            ExeEnum = externalConfig["executionAlgos"].Replace(" ", string.Empty).Split(",")
                .Select(Enum.Parse<ExecutionAlgoEnum>).ToArray();
            // Built last, from the full table and the market ID, so the latency keys are required
            // alongside the trading keys.
            _latencySettings = AgentLatencyDistribution.MakeGaussianLatencyDistribution(externalConfig, _matchingMarketId);
        }

        public long MatchingMarketID
        {
            get => _matchingMarketId;
        }

        public string Name
        {
            get => _name;
        }

        public string MatchingMarketName
        {
            get => _matchingMarketName;
        }

        public bool HandlePassiveOnSet
        {
            get => _handlePassiveOnSet;
        }

        public bool AllowBatchPassives
        {
            get => _useBatchPassives;
        }

        public bool IsStandardAgent
        {
            get => _isStandardAgent;
        }

        public List<string> SubcriberIDs
        {
            get => _subcriberIDs;
        }

        /// <summary>
        /// The only mutable flag, left settable so base logging can be turned off after parsing.
        /// </summary>
        public bool EnableVeryBasicLogging
        {
            get => _baseLogger;
            set => _baseLogger = value;
        }

        public AMLatencySettings LatencySettings
        {
            get =>_latencySettings;
        }

        public bool ApplyAgentLatency
        {
            get => _applyAgentLatency;
        }
    }
}
