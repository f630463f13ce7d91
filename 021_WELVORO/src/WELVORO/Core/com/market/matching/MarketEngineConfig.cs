/*
 * Holds settings for one matching engine: its id and name, external data queue limit, heartbeat
 * interval, latency and jitter switches, and logging flags. Everything after id and name can be
 * changed through setters.
 */
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.latency;

namespace welvoro.core.com.market.matching
{
    public class MarketEngineConfig : IMarketEngineConfig
    {
        private long _matchingMarketId;
        private string _name;
        /// <summary>
        /// Defaults to 1,000,000 until set; the heartbeat interval defaults to 0 and every logging
        /// flag to false.
        /// </summary>
        private long _externalDataQueueLimit = 1000000;
        private int _heartBeatMillis;
        private AMLatencySettings _latencySettings;
        private bool _applyMarketLatency;
        private bool _applyAgentLatency;
        private bool _enableVeryBasicLogging;

        private bool _jitterIncomingOrders;
        private bool _logMatchingEngine;
        private bool _throttleLogger;

        /// <summary>
        /// Market latency is switched on only when latency settings are given; jitter and agent
        /// latency come from the optional arguments and default to off.
        /// </summary>
        public MarketEngineConfig(string name, long id, AMLatencySettings latencySettings, bool applyJitter = false, bool applyAgentLatency = false)
        {
            _name = name;

            _matchingMarketId = id;

            _latencySettings = latencySettings;
            if (_latencySettings != null)
            {
                _applyMarketLatency = true;
            }

            _jitterIncomingOrders = applyJitter;
            _applyAgentLatency = applyAgentLatency;
        }


        public long MatchingMarketID
        {
            get
            {
                return _matchingMarketId;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public long ExternalDataQueueLimit { get => _externalDataQueueLimit; set => _externalDataQueueLimit = value; }
        public int HeartBeatMillis { get => _heartBeatMillis; set => _heartBeatMillis = value; }
        public bool EnableVeryBasicLogging { get => _enableVeryBasicLogging; set => _enableVeryBasicLogging = value; }
        /// <summary>
        /// Setting LatencySettings later leaves ApplyMarketLatency unchanged; the two are tied only
        /// in the constructor, so each needs its own setter call.
        /// </summary>
        public AMLatencySettings LatencySettings { get => _latencySettings; set => _latencySettings = value; }
        public bool ApplyMarketLatency { get => _applyMarketLatency; set => _applyMarketLatency = value; }
        public bool ApplyAgentLatency { get => _applyAgentLatency; set => _applyAgentLatency = value; }
        public bool JitterIncomingOrders { get => _jitterIncomingOrders; set => _jitterIncomingOrders = value; }
        public bool LogMatchingEngine { get => _logMatchingEngine; set => _logMatchingEngine = value; }
        public bool ThrottleLogger { get => _throttleLogger; set => _throttleLogger = value; }
    }
}
