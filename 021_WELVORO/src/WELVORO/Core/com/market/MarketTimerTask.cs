/*
 * A timer task that, when run, fires its dispatcher with its market as the event argument. The
 * delay is only stored and exposed for whoever schedules the task; Run never reads it.
 */
using welvoro.core.com.io.events;
using welvoro.model.com.market;
using welvoro.model.com.utility;

namespace welvoro.core.com.market
{
    public class MarketTimerTask : IMarketTimerTask
    {
        private IMarket _market;
        private EventDispatcher<IMarket> _dispatcher;
        private long _delayMs;

        public MarketTimerTask(IMarket market, long delayMs, EventDispatcher<IMarket> dispatcher)
        {
            _market = market;
            _delayMs = delayMs;
            _dispatcher = dispatcher;
        }

        public void Run()
        {
            _dispatcher.FireEvent(_market);
        }

        public long DelayMs { get => _delayMs; }
    }
}
