/*
 * Returns the same fixed nanosecond latency for each direction on every call, as set in the
 * constructor.
 */
namespace welvoro.model.api.com.config.latency
{
    public class ConstantLatencySettings : AMLatencySettings
    {
        private long _orderFromAgentNanos;
        private long _orderToAgentNanos;
        private long _dataToAgentNanos;

        /// <summary>
        /// Values are stored unchanged, so zero or negative inputs come back exactly as given.
        /// </summary>
        public ConstantLatencySettings(long orderFromAgentNanos, long orderToAgentNanos, long dataToAgentNanos)
        {
            _orderFromAgentNanos = orderFromAgentNanos;
            _orderToAgentNanos = orderToAgentNanos;
            _dataToAgentNanos = dataToAgentNanos;
        }


        public long OrderFromAgentNanos()
        {
            return _orderFromAgentNanos;
        }

        public long OrderToAgentNanos()
        {
            return _orderToAgentNanos;
        }

        public long DataToAgentNanos()
        {
            return _dataToAgentNanos;
        }


        /// <summary>
        /// Default gives 300 nanoseconds in all three directions.
        /// </summary>
        public static ConstantLatencySettings Default()
        {
            return new ConstantLatencySettings(300, 300, 300);
        }
    }
}
