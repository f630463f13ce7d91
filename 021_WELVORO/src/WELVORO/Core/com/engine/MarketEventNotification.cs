/*
 * Pairs a market name with its MarketStateEnum state for notification. The name stays settable
 * after construction, while the state is fixed.
 */
using welvoro.model.api.com.market;
using welvoro.model.com.engine;

namespace welvoro.core.com.engine
{
    public class MarketEventNotification : INotification
    {
        private string _name;
        private MarketStateEnum _state;

        public MarketEventNotification(string name, MarketStateEnum state)
        {
            _name = name;
            _state = state;
        }

        public string Name { get => _name; set => _name = value; }
        public MarketStateEnum State { get => _state; }
    }
}
