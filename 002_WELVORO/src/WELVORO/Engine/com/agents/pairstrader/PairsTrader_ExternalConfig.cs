/*
 * Builds the pairs-trader settings from a string key/value map and exposes them through
 * IAgentConfig. The constructor reads the agent name, lookback, update interval, threshold and
 * cash from the map. It then parses the pair list into the symbol list that PairsTrader waits on
 * at market open and the tuples it turns into spreads. Latency uses a Gaussian model for the
 * matching market. Basic logging is the only value that can change afterwards.
 */
using System;
using System.Collections.Generic;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.latency;
using welvoro.engine.com.agents.helpers;

namespace welvoro.engine.com.agents.pairstrader
{
    public class PairsTrader_ExternalConfig : IAgentConfig
    {
        private long _matchingMarketId;
        private string _name;
        private string _matchingMarketName;
        private bool _handlePassiveOnSet = true;
        private bool _baseLogger = true;
        private bool _useBatchPassives = true;
        private bool _isStandardAgent = true;
        private List<string> _subcriberIDs;

        private AMLatencySettings _latencySettings;  // A Field
        private bool _applyAgentLatency = true;

        public int LookbackPeriods;
        public List<String> AgentSymbols = new List<String>();
        public List<Tuple<String,String>> AgentPairs = new List<Tuple<String,String>>();
        public double TradeFraction;
        public int UpdateInterval;
        public double ZThreshold;
        public double InitialAgentCash;


        public PairsTrader_ExternalConfig(string matchingMarketName, 
                                               long matchingMarketId, 
                                               List<string> subcriberIDs,
                                               Dictionary<string, string> externalConfig)
        {
            // The name comes from the key map. Every lookup throws KeyNotFoundException when its
            // key is absent, and every conversion throws FormatException on bad text.
            _name = externalConfig["name"];
            _matchingMarketName = matchingMarketName;
            _matchingMarketId = matchingMarketId;
            _subcriberIDs = subcriberIDs;
            LookbackPeriods = Convert.ToInt32(externalConfig["lookbackPeriods"]);
            UpdateInterval = Convert.ToInt32(externalConfig["updateInterval"]);
            TradeFraction = Convert.ToDouble(externalConfig["tradeFraction"]);
            ZThreshold = Convert.ToDouble(externalConfig["zThreshold"]);
            InitialAgentCash = Convert.ToDouble(externalConfig["initialCash"]);

            // Spaces are removed, pairs are split on ';' and the symbols in a pair on ','.
            // "AAA,BBB; BBB,CCC" yields symbols AAA, BBB and CCC, with repeated symbols added
            // once, plus pairs (AAA,BBB) and (BBB,CCC). An entry with a single symbol throws
            // IndexOutOfRangeException.
            foreach (var pair in externalConfig["agentPairs"].Replace(" ", string.Empty).Split(';'))
            {   
                var tmp1 = pair.Split(',');
                foreach(var smb in tmp1){
                    if(!AgentSymbols.Contains(smb)){
                        AgentSymbols.Add(smb);
                    }
                }
                Tuple<String, String> pairOfSymbols = new Tuple<string, string>(tmp1[0], tmp1[1]);
                AgentPairs.Add(pairOfSymbols);
            }

            _latencySettings = AgentLatencyDistribution.MakeGaussianLatencyDistribution(externalConfig, _matchingMarketId);
        }

        public long MatchingMarketID => _matchingMarketId;
        public string Name => _name;
        public string MatchingMarketName => _matchingMarketName;
        public bool HandlePassiveOnSet => _handlePassiveOnSet;
        public bool AllowBatchPassives => _useBatchPassives;
        public bool IsStandardAgent => _isStandardAgent;
        public List<string> SubcriberIDs => _subcriberIDs;
        /// <summary>
        /// This is the only setter here, so basic logging can be switched off after construction.
        /// </summary>
        public bool EnableVeryBasicLogging {
            get { return _baseLogger; }
            set { _baseLogger = value; }
        }

        public AMLatencySettings LatencySettings => _latencySettings;
        public bool ApplyAgentLatency => _applyAgentLatency;
    }
}
