/*
 * Minimal test agent settings holding only a name, the matching market name and id, and subscriber
 * ids. Passive handling, batch passives, standard agent and basic logging are always true, while
 * latency settings stay null and the apply-latency flag stays false because the constructor never
 * sets them.
 */
namespace welvoro.engine.com.agents.test;

using welvoro.model.api.com.config;
using welvoro.model.api.com.config.latency;

public class Test1_SimpleConfig : IAgentConfig
{
    
        long _matchingMarketId;
		string _name;
		string _matchingMarketName;
		bool _handlePassiveOnSet = true;
		bool _baseLogger = true;
		bool _useBatchPassives = true;
		bool _isStandardAgent = true;
		List<string> _subcriberIDs;
		AMLatencySettings _latencySettings;
		bool _applyAgentLatency;

		/// <summary>
		/// Construct a new Config
		/// </summary>
		/// <param name="matchingMarketName">Name of the matching market</param>
		/// <param name="matchingMarketId">Id of the matching market</param>
		/// <param name="subcriberIDs">List of ids of subscribers</param>
		public Test1_SimpleConfig(string name, string matchingMarketName, long matchingMarketId, List<string> subcriberIDs)
        {
			_name = name;
			_matchingMarketName = matchingMarketName;
			_matchingMarketId = matchingMarketId;
			_subcriberIDs = subcriberIDs;
        }
        public long MatchingMarketID => _matchingMarketId;

        public string Name => _name;

        public string MatchingMarketName => _matchingMarketName;

        public bool HandlePassiveOnSet => _handlePassiveOnSet;

        public bool AllowBatchPassives => _useBatchPassives;

        public bool IsStandardAgent => _isStandardAgent;

        public List<string> SubcriberIDs => _subcriberIDs;

        public bool EnableVeryBasicLogging => _baseLogger;

        /// <summary>
        /// Returns null unless something assigns the field, which nothing in this class does.
        /// </summary>
        public AMLatencySettings LatencySettings => _latencySettings;

        public bool ApplyAgentLatency => _applyAgentLatency;
}
