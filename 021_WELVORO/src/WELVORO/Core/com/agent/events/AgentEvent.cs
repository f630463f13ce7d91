/*
 * Carries one market message between agents: the sender, when it happened, its event type, the
 * instrument and a free-form payload. The constructor sets the fields, and afterwards only the
 * payload and the market id can be changed.
 */
using welvoro.model.com.agent.enums;
using welvoro.model.com.agent.events;
using welvoro.model.com.market;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.events
{
    /// <summary>
    /// Message event used in agent communication
    /// </summary>
    [Serializable]
    public class AgentEvent : IAgentEvent
    {
        /// <summary>
        /// Left out of serialization, so a deserialized event has a null Source and only the market
        /// name kept in _marketId survives.
        /// </summary>
        [NonSerialized]private IMarket _source;
        private string _marketId;
        private long _timestamp;
        private AgentEventTypeEnum _eventType;
        private IInstrument _instrument;
        private object _msg;

        public AgentEvent()
        {
        }

        public AgentEvent(IMarket source, long timestamp, AgentEventTypeEnum type,
            IInstrument instrument, object msg)
        {
            _source = source;
            // A null source gives an empty market id instead of throwing.
            _marketId = source != null ? source.Name : "";
            _timestamp = timestamp;
            _eventType = type;
            _instrument = instrument;
            _msg = msg;
        }

        public IMarket Source { get { return _source; } }

        public long Timestamp { get { return _timestamp; } }

        public AgentEventTypeEnum EventType { get { return _eventType; } }

        public IInstrument Instrument { get { return _instrument; } }

        public object Msg { get { return _msg; } set { _msg = value; } }

        public string MarketID { get { return _marketId; } set { _marketId = value; } }
    }
}
