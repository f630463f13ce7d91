/*
 * Combines market and shared configuration with settable engine options: the data queue limit, the
 * heartbeat period in milliseconds, logging switches, and a latency model with separate flags for
 * market-side and agent-side latency.
 */
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.config.parent;

namespace welvoro.model.api.com.config
{
    public interface IMarketEngineConfig : IMarketConfig, IAMConfig
    {

        long ExternalDataQueueLimit { get; set; }
        int HeartBeatMillis { get; set; }
        bool EnableVeryBasicLogging { get; set; }
        AMLatencySettings LatencySettings { get; set; }
        bool ApplyMarketLatency { get; set; }
        bool ApplyAgentLatency { get; set; }
        bool JitterIncomingOrders { get; set; }
        bool LogMatchingEngine { get; set; }
        bool ThrottleLogger { get; set; }

    }
}
