/*
 * Carries the agent's configuration with a timestamp; this is the payload of OnStart in
 * AMAgentEventsHandler.
 */
using welvoro.model.api.com.config;

namespace welvoro.model.api.com.events
{
    public class ConfigEventArgs : TimestampedEventArgs
    {
        public readonly IAgentConfig Config;
        public ConfigEventArgs(long timestamp, IAgentConfig config) : base(timestamp)
        {
            Config = config;
        }
    }
}
