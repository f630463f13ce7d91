/*
 * Holds the settings of an inventory market maker, parsed once in the constructor from a
 * string-keyed external config dictionary and read through public fields and the IAgentConfig
 * members.
 */
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.config.parent;
using welvoro.engine.com.agents.helpers;
using System;
using System.Collections.Generic;

namespace welvoro.engine.com.agents.marketmaker
{
    public class InvMarketMaker_ExternalConfig : IAgentConfig, IAMConfig
    {
        private long _matchingMarketId;
        private string _name;
        private string _matchingMarketName;
        private List<string> _subcriberIDs;
        /// <summary>
        /// These flags start true and have no setter, except the base logger flag, which
        /// EnableVeryBasicLogging can change.
        /// </summary>
        private bool _handlePassiveOnSet = true,
                     _baseLogger = true,
                     _useBatchPassives = true,
                     _isStandardAgent = true,
                     _applyAgentLatency = true;

        public double MinSpread;
        public Int32 MidPriceLookback;
        public double SpreadFactor;
        public double InventoryFactor;
        public Int32 Levels;
        public Int32 WorkSize;
        public double InventoryPenalty;
        public double FollowTrend;
        public Int64 UpdateSecs;
        public Int32 LookbackPeriods;
        public bool ScaleWorkSize;
        private AMLatencySettings _latencySettings;
        public (Int64,Int64) RangeUpdateSecs;
        /// <summary>
        /// The getter-only range and recalculation properties can be assigned only in the
        /// constructor.
        /// </summary>
        public (double,double) RangeSpreadFactor { get; }
        public bool RecalcParamsOnLoss { get; }
        public (Int32,Int32) RangeMidpriceLookback { get; }
        public double InitialAgentCash;
        /// <summary>
        /// Keyed by symbol name; if two of symbolA, symbolB and symbolC name the same symbol, the
        /// later assignment overwrites the earlier one and fewer than three entries remain.
        /// </summary>
        public Dictionary<string, double> SymbolsCorrelations = new Dictionary<string, double>();

        public InvMarketMaker_ExternalConfig(string matchingMarketName, long matchingMarketId, List<string> subcriberIDs,
            Dictionary<string, string> externalConfig)
        {
            _name = externalConfig["name"];
            _matchingMarketName = matchingMarketName;
            _matchingMarketId = matchingMarketId;
            _subcriberIDs = subcriberIDs;
            RecalcParamsOnLoss = Convert.ToBoolean(externalConfig["recalcOnLoss"]);
            MidPriceLookback = Convert.ToInt32(externalConfig["mpLookback"]);
            SpreadFactor = Convert.ToDouble(externalConfig["spreadFactor"]);
            RangeSpreadFactor = (Convert.ToDouble(externalConfig["spreadFactorMin"]),
                                 Convert.ToDouble(externalConfig["spreadFactorMax"]));
            InventoryFactor = Convert.ToDouble(externalConfig["inventoryFactor"]);
            WorkSize = Convert.ToInt32(externalConfig["workSize"]);
            Levels = Convert.ToInt32(externalConfig["levels"]);
            MinSpread = Convert.ToDouble(externalConfig["minSpread"]);
            InventoryPenalty = Convert.ToDouble(externalConfig["inventoryPenalty"]);
            SymbolsCorrelations[externalConfig["symbolA"]] = Convert.ToDouble(externalConfig["symbolACorrelation"]);
            SymbolsCorrelations[externalConfig["symbolB"]] = Convert.ToDouble(externalConfig["symbolBCorrelation"]);
            SymbolsCorrelations[externalConfig["symbolC"]] = Convert.ToDouble(externalConfig["symbolCCorrelation"]);
            LookbackPeriods = Convert.ToInt32(externalConfig["lookbackPeriods"]);
            ScaleWorkSize = Convert.ToBoolean(externalConfig["scaleWorkSize"]);
            UpdateSecs = Convert.ToInt64(externalConfig["updateSecs"]);
            RangeUpdateSecs = (Convert.ToInt64(externalConfig["updateSecsMin"]), Convert.ToInt64(externalConfig["updateSecsMax"]));
            RangeMidpriceLookback = (Convert.ToInt32(externalConfig["mpLookbackMin"]), Convert.ToInt32(externalConfig["mpLookbackMax"]));
            FollowTrend = Convert.ToDouble(externalConfig["followTrend"]);
            InitialAgentCash = Convert.ToDouble(externalConfig["initialCash"]);
            // Latency settings are built from the same dictionary together with the matching
            // market ID, so any keys they need must be present as well.
            _latencySettings = AgentLatencyDistribution.MakeGaussianLatencyDistribution(externalConfig, _matchingMarketId);
        }

        #region IAgentConfig

        public long MatchingMarketID => _matchingMarketId;
        public string Name => _name;
        public string MatchingMarketName => _matchingMarketName;
        public bool HandlePassiveOnSet => _handlePassiveOnSet;
        public bool AllowBatchPassives => _useBatchPassives;
        public bool IsStandardAgent => _isStandardAgent;
        public List<string> SubcriberIDs => _subcriberIDs;
        /// <summary>
        /// The only member with a setter, so very basic logging can be switched off after
        /// construction.
        /// </summary>
        public bool EnableVeryBasicLogging { get => _baseLogger; set => _baseLogger = value; }
        public AMLatencySettings LatencySettings => _latencySettings;
        public bool ApplyAgentLatency => _applyAgentLatency;

        #endregion
    }
}
