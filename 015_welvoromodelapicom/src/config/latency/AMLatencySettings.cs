/*
 * Supplies nanosecond latencies for orders from and to an agent, and for data to it.
 */
namespace welvoro.model.api.com.config.latency
{
    public interface AMLatencySettings
    {
        long OrderFromAgentNanos();
        long OrderToAgentNanos();
        long DataToAgentNanos();
    }
}
