/*
 * Holds one trend follower's settings, parsed once in the constructor from a dictionary of string
 * values. It also carries the fixed engine flags and latency settings that IAgentConfig exposes.
 * MomentumTrader reads the public fields on each event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.latency;
using welvoro.engine.com.agents.helpers;

namespace welvoro.engine.com.agents.momentum
{
    /// <summary>
    /// Settings of a trend follower, read from one row of the TrendFollowers sheet.
    /// </summary>
    public class MomentumTrader_ExternalConfig : IAgentConfig
    {
        private long _matchingMarketId;
        private string _name;
        private string _matchingMarketName;
        /// <summary>
        /// These flags and _applyAgentLatency start true, and nothing in this class changes them.
        /// </summary>
        private bool _handlePassiveOnSet = true;
        private bool _baseLogger = true;
        private bool _useBatchPassives = true;
        private bool _isStandardAgent = true;
        private List<string> _subcriberIDs;
        private AMLatencySettings _latencySettings;
        private bool _applyAgentLatency = true;

        /// <summary>
        /// Seconds between timer ticks. The traders convert it to milliseconds when they schedule.
        /// </summary>
        public int UpdateSecs;
        public int WindowLength;
        public List<string> AgentSymbols;
        public double TradeFraction;
        public double ProbabilityThreshold;
        public double InitialAgentCash;

        /// <summary>
        /// Every key read below must be present, or the dictionary indexer throws
        /// KeyNotFoundException. A value that does not parse throws FormatException.
        /// </summary>
        public MomentumTrader_ExternalConfig(string name,
                                             string matchingMarketName,
                                             long matchingMarketId,
                                             List<string> subcriberIDs,
                                             Dictionary<string, string> externalConfig)
        {
            _name = name;
            _matchingMarketName = matchingMarketName;
            _matchingMarketId = matchingMarketId;
            _subcriberIDs = subcriberIDs;
            UpdateSecs = Convert.ToInt32(externalConfig["updateFreq"]);
            WindowLength = Convert.ToInt32(externalConfig["windowLength"]);
            // Spaces are stripped before splitting, so "AAPL, MSFT" becomes AAPL and MSFT. An
            // empty value gives a list holding one empty symbol.
            AgentSymbols = externalConfig["agentSymbols"].Replace(" ", String.Empty).Split(",").ToList();
            TradeFraction = Convert.ToDouble(externalConfig["tradeFraction"]);
            ProbabilityThreshold = Convert.ToDouble(externalConfig["probabilityThreshold"]);
            InitialAgentCash = Convert.ToDouble(externalConfig["initialCash"]);
            // Built from the same dictionary together with the market id.
            _latencySettings = AgentLatencyDistribution.MakeWeibullLatencyDistribution(externalConfig, _matchingMarketId);
        }

        public long MatchingMarketID => _matchingMarketId;
        public string Name => _name;
        public string MatchingMarketName => _matchingMarketName;
        public bool HandlePassiveOnSet => _handlePassiveOnSet;
        public bool AllowBatchPassives => _useBatchPassives;
        public bool IsStandardAgent => _isStandardAgent;
        public List<string> SubcriberIDs => _subcriberIDs;
        public bool EnableVeryBasicLogging => _baseLogger;

        public AMLatencySettings LatencySettings => _latencySettings;
        public bool ApplyAgentLatency => _applyAgentLatency;
    }
}
