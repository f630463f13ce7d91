/*
 * Holds four latency values in nanoseconds for incoming order data, outgoing order data, outgoing
 * market data and a maximum outgoing latency. The setters store values unchecked, and the fields
 * are protected so subclasses can write them directly.
 */
namespace welvoro.core.com.market.collections {
	public class LatencySettings {
		protected long _incomingOrderDataNanos;
		protected long _outgoingOrderDataNanos;
		protected long _outgoingMarketDataNanos;
		protected long _maxOutgoingLatencyNanos;

		public long IncomingOrderDataNanos {
			get => _incomingOrderDataNanos;
			set => _incomingOrderDataNanos = value;
		}

		public long OutgoingOrderDataNanos {
			get => _outgoingOrderDataNanos;
			set => _outgoingOrderDataNanos = value;
		}
		
		public long OutgoingMarketDataNanos {
			get => _outgoingMarketDataNanos;
			set => _outgoingMarketDataNanos = value;
		}
		
		public long MaxOutgoingLatencyNanos {
			get => _maxOutgoingLatencyNanos;
			set => _maxOutgoingLatencyNanos = value;
		}
	}
}
