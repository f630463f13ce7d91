/*
 * Holds an agent that runs a DividendLongShortPortfolio, together with the config type that feeds
 * it. After the host sets Manager and EventsHandler, init subscribes to the start and market-open
 * events. HandleStart then takes a dividendInstitution_ExternalConfig and funds the inventory with
 * InitialAgentCash. It gets a Random and an external market RPC client, both keyed by the matching
 * market ID, draws a cadence, and builds the portfolio. The config is parsed once from a string
 * dictionary into public fields and read-only flags. LogOnMarketOpen only forwards each
 * market-open timestamp to the manager's base loggers.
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
using welvoro.model.api.com.financial.securities;
namespace welvoro.engine.com.agents.instutitonal
{
    public class DividendLongShortInstitution : AMAgent
    {
        #region Fields
        private String _name;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _eventsHandler;

        private bool _initialized;

        private Random _random;

        private DividendLongShortPortfolio _portfolio;
        
        #endregion
        public DividendLongShortInstitution(String name)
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
        /// Needs EventsHandler to be set first. Exceptions are printed and rethrown, so a true
        /// return means both handlers are attached.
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
            // The config must be exactly this dividend type; the plain institution_ExternalConfig
            // is rejected with an exception.
            if(config.Config is dividendInstitution_ExternalConfig c)
            {
                var forecastRange = (ValueTuple<int,int>) c.ForecastRange;
                var execParameter = (ValueTuple<int,int>) c.ExecutionRange;
                var sizeParameter = (ValueTuple<double,double>) c.SizeRange;
                _manager.Inventory.InitializeAccount(c.InitialAgentCash);
                
                /*Since we trade on deltas all these trades are passive, some less passive than others*/
                var std = c.ValuationStd;
                var defaultVol = c.DefaultVol;
                var sizingPallet = c.ExeEnum;
                var entryThreshold = c.EntryThreshold;
                // DividendToPriceRange reaches the portfolio under the name spreadExit, as its
                // last constructor argument.
                var spreadExit = c.DividendToPriceRange;
                this._random = AMRandom.Instance.GetRandomForSim((int)c.MatchingMarketID);
                // Next(0, 10) returns 0 to 9. This draw happens before the same Random is given to
                // the portfolio, so the portfolio starts from a stream already advanced by one
                // value; moving this line changes every later draw for a given seed.
                var cadence = _random.Next(0, 10);
                // The RPC client is looked up with the same market ID as the Random, which ties
                // the portfolio's external data to this agent's market.
                var exRpc = ExternalMarketRPCData.Instance.GetExternalMarketRpcForSim((int)c.MatchingMarketID);
                _portfolio = new DividendLongShortPortfolio(_manager, _eventsHandler, forecastRange,execParameter,
                    sizeParameter,sizingPallet,entryThreshold,defaultVol,cadence, exRpc,std, spreadExit);
                _portfolio.SetRandom(_random);
                
            }
            else
            {
                throw new Exception("Incorrect Configuration Type");
            }
        }
    }

    /// <summary>
    /// Holds the fields the dividend long/short agent needs. These are the same keys
    /// institution_ExternalConfig reads, plus dividendToPriceMin/Max and valuationStd. The ranges
    /// are stored as (min, max) pairs exactly as read; nothing here checks that min is at most max.
    /// </summary>
    public class dividendInstitution_ExternalConfig : IAgentConfig, IAMConfig
    {
        public double EntryThreshold;
        public (int, int) ForecastRange;
        public (int, int) ExecutionRange;
        public (double, double) SizeRange;
        public (double,double) DividendToPriceRange;
        public ExecutionAlgoEnum[] ExeEnum;
        public double InitialAgentCash;
        public double DefaultVol;
        public double ValuationStd;
        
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
        public dividendInstitution_ExternalConfig(string matchingMarketName, long matchingMarketId, List<string> subcriberIDs,
            Dictionary<string, string> externalConfig)
        {
            _name = externalConfig["name"];
            _matchingMarketName = matchingMarketName;
            _matchingMarketId = matchingMarketId;
            _subcriberIDs = subcriberIDs;
            // All five behaviour flags start true, and only EnableVeryBasicLogging can change them
            // later.
            _handlePassiveOnSet = _baseLogger = _useBatchPassives = _isStandardAgent = _applyAgentLatency = true;
            EntryThreshold = Convert.ToDouble(externalConfig["entryThreshold"]);
            ForecastRange = (Convert.ToInt32(externalConfig["forecastMin"]), Convert.ToInt32(externalConfig["forecastMax"]));
            ExecutionRange = (Convert.ToInt32(externalConfig["executionMin"]), Convert.ToInt32(externalConfig["executionMax"]));
            SizeRange = (Convert.ToDouble(externalConfig["sizeMin"]), Convert.ToDouble(externalConfig["sizeMax"]));
            DefaultVol = Convert.ToDouble(externalConfig["defaultVol"]);
            DividendToPriceRange = (Convert.ToDouble(externalConfig["dividendToPriceMin"]), Convert.ToDouble(externalConfig["dividendToPriceMax"]));
            ValuationStd = Convert.ToDouble(externalConfig["valuationStd"]);
            InitialAgentCash = Convert.ToDouble(externalConfig["initialCash"]);
            // The palette is a comma-separated list of algorithm names, e.g. "Passive, VeryPassive".
            ExeEnum = externalConfig["executionAlgos"].Replace(" ", string.Empty).Split(",")
                .Select(Enum.Parse<ExecutionAlgoEnum>).ToArray();
            // The latency distribution is built from the same table, so any keys it reads must
            // also be present.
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
        /// This is the only flag with a setter, so base logging can be switched off after
        /// construction.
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
