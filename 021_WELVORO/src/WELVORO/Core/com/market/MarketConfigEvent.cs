/*
 * Describes a change to a market configuration by holding the configuration it concerns and the
 * kind of change; both are set at construction and stay replaceable through their setters.
 */
using welvoro.model.api.com.config.parent;
using welvoro.model.com.market;
using welvoro.model.com.market.enums;

namespace welvoro.core.com.market
{
    public class MarketConfigEvent : IMarketConfigEvent
    {
        private IMarketConfig _source;
        private MarketConfigEventType _eventType;

        public MarketConfigEvent(IMarketConfig source, MarketConfigEventType eventType)
        {
            _source = source;
            _eventType = eventType;
        }

        public IMarketConfig Source { get => _source; set => _source = value; }
        public MarketConfigEventType EventType { get => _eventType; set => _eventType = value; }
    }


}
