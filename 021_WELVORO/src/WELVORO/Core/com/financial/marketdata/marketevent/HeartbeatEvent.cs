/*
 * Provides a HEARTBEAT market event that carries only a timestamp and no instrument.
 */
using welvoro.model.api.com.financial.marketdata.marketevent;

namespace welvoro.core.com.financial.marketdata.marketevent;

public class HeartbeatEvent : MarketEvent, IHeartbeatEvent
{
   public HeartbeatEvent(long timestamp) : base(MarketEventType.HEARTBEAT, timestamp) { }

}
