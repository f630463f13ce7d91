/*
 * Sets up a broker agent that trades through an ExternalPortfolio fed by an external market RPC
 * client. The host sets Manager and EventsHandler, and then init subscribes three handlers: start,
 * market open and future-event lists. HandleStart builds the portfolio from a
 * harkBrokerInstitution_ExternalConfig. It uses the config's algorithm pallet and broker side, a
 * Random, and the RPC client, both keyed by the matching market ID. HandleFutureEvents passes each
 * future-event list to _marketStateUtil, and the same field is given to the portfolio at start.
 * The config class parses its few keys from a string dictionary once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvoro.collections.utils;
using welvoro.core.com.agent.portfolio;
using welvoro.core.com.agent.valuation;
using welvoro.core.com.agent.tools;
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
    public class HarkBrokerInstitution : AMAgent
    {
        #region Fields
        private String _name;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _eventsHandler;

        private bool _initialized;

        private Random _random;

        private ExternalPortfolio _portfolio;
        private IExternalMarketRPCClient _externalMarket;
        /// <summary>
        /// Created with the agent, so the field is non-null when either HandleStart or
        /// HandleFutureEvents runs first.
        /// </summary>
        private MarketStateUtil _marketStateUtil = new MarketStateUtil();
        
        #endregion
        public HarkBrokerInstitution(String name)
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
        /// Unlike the other institutions, this one also listens to OnFutureEventList. Subscription
        /// errors are logged and rethrown.
        /// </summary>
        public bool init()
        {
            
            //some things for logging
            try
            {
                _eventsHandler.OnStart += new EventHandler<ConfigEventArgs>(this.HandleStart);
                _eventsHandler.OnMarketOpen += new EventHandler<InstrumentEventArgs>(LogOnMarketOpen);
                _eventsHandler.OnFutureEventList += new EventHandler<FutureEventListArgs>(HandleFutureEvents);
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

        /// <summary>
        /// Each future-event list that arrives is handed to Initialize; this class keeps no other
        /// copy of the events.
        /// </summary>
        public void HandleFutureEvents(object sender, FutureEventListArgs e)
        {
            _marketStateUtil.Initialize(e);
        }
        
        public void HandleStart(object sender, ConfigEventArgs config)
        {
            // Only the broker config type is accepted; any other config throws.
            if(config.Config is harkBrokerInstitution_ExternalConfig c)
            {
                _manager.Inventory.InitializeAccount(c.InitialAgentCash);
                /*Since we trade on deltas all these trades are passive, some less passive than others*/
                var sizingPallet = c.ExeEnum;
                this._random = AMRandom.Instance.GetRandomForSim((int)c.MatchingMarketID);
                // The broker side string goes to the portfolio unchanged; it is not checked here.
                var side = c.BrokerSide;
                // This portfolio takes no forecast, execution or size ranges, only the pallet, the
                // side and the market-state helper.
                _portfolio = new ExternalPortfolio(_manager, _eventsHandler, sizingPallet,side,_marketStateUtil);
                _portfolio.SetRandom(_random);

                // The RPC client is attached after construction, so the portfolio cannot use it
                // inside its constructor.
                _externalMarket = ExternalMarketRPCData.Instance.GetExternalMarketRpcForSim((int)c.MatchingMarketID);
                _portfolio.SetExternalMarketRPCData(_externalMarket);

            }
            else
            {
                throw new Exception("Incorrect Configuration Type");
            }
        }
    }

    /// <summary>
    /// A smaller config than institution_ExternalConfig. It reads only name, brokerSide,
    /// initialCash and executionAlgos, plus whatever the latency builder reads. The identity and
    /// flag properties follow the same pattern as the other institution configs.
    /// </summary>
    public class harkBrokerInstitution_ExternalConfig : IAgentConfig, IAMConfig
    {
        public ExecutionAlgoEnum[] ExeEnum;
        public double InitialAgentCash;
        public string BrokerSide;
        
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
        public harkBrokerInstitution_ExternalConfig(string matchingMarketName, long matchingMarketId, List<string> subcriberIDs,
            Dictionary<string, string> externalConfig)
        {
            _name = externalConfig["name"];
            _matchingMarketName = matchingMarketName;
            _matchingMarketId = matchingMarketId;
            _subcriberIDs = subcriberIDs;
            _handlePassiveOnSet = _baseLogger = _useBatchPassives = _isStandardAgent = _applyAgentLatency = true;
            // Stored as raw text, with no parsing or case normalisation.
            BrokerSide = externalConfig["brokerSide"];
            InitialAgentCash = Convert.ToDouble(externalConfig["initialCash"]);
            // The palette is a comma-separated list of algorithm names, e.g. "Passive, VeryPassive".
            ExeEnum = externalConfig["executionAlgos"].Replace(" ", string.Empty).Split(",")
                .Select(Enum.Parse<ExecutionAlgoEnum>).ToArray();
            // Reads latency settings from the same dictionary, so its keys are also required.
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
