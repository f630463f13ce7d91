/*
 * Builds an agent's latency settings from its string config. It produces either Weibull or
 * Gaussian random delays drawn from the simulation's random source, or fixed delays. Each value is
 * read by key, and times given in microseconds are turned into nanoseconds before use.
 */
namespace welvoro.engine.com.agents.helpers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using welvoro.collections.time;
    using welvoro.collections.utils;
    using welvoro.model.api.com.config.latency;
    using welvoro.model.api.com.config;
    using welvoro.model.api.com.agent;

    public class AgentLatencyDistribution
    {
        /// <summary>
        /// Uses one mean and one shape for all three paths (orders from the agent, orders to it and
        /// market data to it). It needs the keys minLatency, meanLatency and
        /// latencyDistributionShape, and a missing key throws KeyNotFoundException.
        /// </summary>
        public static AMLatencySettings MakeWeibullLatencyDistribution(Dictionary<string, string> externalConfig, long matchingMarketId)
        {
            var minLatencyNs = Time.MicrosecToNanosec(Convert.ToInt64(externalConfig["minLatency"]));            
            var meanlatencyNs = Time.MicrosecToNanosec(Convert.ToInt64(externalConfig["meanLatency"]));
            // The shape is parsed with the invariant culture, so "1.5" reads the same under any
            // machine locale. The integer fields above are parsed with Convert.ToInt64 without a
            // culture.
            var latencyShape = Convert.ToDouble(externalConfig["latencyDistributionShape"], CultureInfo.InvariantCulture);

            return new WeibullLatencySettings(
                orderFromAgentNanosMean: meanlatencyNs,
                orderFromAgentShape: latencyShape,
                dataToAgentNanosMean: meanlatencyNs,
                dataToAgentShape: latencyShape,
                orderToAgentNanosMean: meanlatencyNs,
                orderToAgentShape: latencyShape,
                minLatencyNanos: minLatencyNs,
                random: AMRandom.Instance.GetRandomForSim((int)matchingMarketId)
            );
        }

        /// <summary>
        /// Uses the same single mean for all three paths as the Weibull builder. The
        /// latencyStdevPct value is passed to stdev unchanged, so 0.2 stays 0.2.
        /// </summary>
        public static AMLatencySettings MakeGaussianLatencyDistribution(Dictionary<string, string> externalConfig, long matchingMarketId)
        {
            var minLatencyNs = Time.MicrosecToNanosec(Convert.ToInt64(externalConfig["minLatency"]));            
            var meanlatencyNs = Time.MicrosecToNanosec(Convert.ToInt64(externalConfig["meanLatency"]));
            var latencyStdevPct = Convert.ToDouble(externalConfig["latencyStdevPct"], CultureInfo.InvariantCulture);

            return new GaussianLatencySettings(            
                orderFromAgentNanosMean: meanlatencyNs,                
                dataToAgentNanosMean: meanlatencyNs,                
                orderToAgentNanosMean: meanlatencyNs,
                minLatencyNanos: minLatencyNs,
                stdev: latencyStdevPct,                
                random: AMRandom.Instance.GetRandomForSim((int)matchingMarketId)
            );
        }

        /// <summary>
        /// Produces fixed delays with no random source and no minimum, and each path has its own
        /// key. For example, orderFromLatency 50 becomes 50,000 ns.
        /// </summary>
        public static AMLatencySettings MakeConstantLatency(Dictionary<string, string> externalConfig)
        {
            var orderFromLatencyNs = Time.MicrosecToNanosec(Convert.ToInt64(externalConfig["orderFromLatency"]));
            var orderToLatencyNs = Time.MicrosecToNanosec(Convert.ToInt64(externalConfig["orderToLatency"]));
            var dataToLatencyNs = Time.MicrosecToNanosec(Convert.ToInt64(externalConfig["dataToLatency"]));

            return new ConstantLatencySettings(
                orderFromAgentNanos: orderFromLatencyNs,
                orderToAgentNanos: orderToLatencyNs,
                dataToAgentNanos: dataToLatencyNs
            );
        }
    }
}
