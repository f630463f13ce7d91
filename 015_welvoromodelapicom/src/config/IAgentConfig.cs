/*
 * Adds the settings an agent is started with to the name and market id from IAMConfig, including
 * its latency model and whether that latency is applied.
 */
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.config.parent;
using System.Collections.Generic;

namespace welvoro.model.api.com.config
{
    public interface IAgentConfig : IAMConfig
    {
        string MatchingMarketName { get; }
        bool HandlePassiveOnSet { get; }
        bool AllowBatchPassives { get; }
        bool IsStandardAgent { get; }
        List<string> SubcriberIDs { get; }
        bool EnableVeryBasicLogging { get; }
        AMLatencySettings LatencySettings { get; }
        bool ApplyAgentLatency { get; }
    }
}
