/*
 * A scheduled task tied to one market and one wrapped market order; running it asks that market to
 * cancel the order, so whatever remains of it when the task fires is withdrawn.
 */
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.market;
using welvoro.model.com.utility;

namespace welvoro.core.com.market
{
    public class MarketOrderTimerTask : IMarketOrderTimerTask
    {
        private IMarket _market;
        private IMarketOrderWrapper _marketOrderWrapper;

        public MarketOrderTimerTask(IMarket market, IMarketOrderWrapper marketOrderWrapper)
        {
            _market = market;
            _marketOrderWrapper = marketOrderWrapper;   
        }

        public void Run()
        {
            // Any market orders remaining at this point should be cancelled. 
            _market.CancelMarketOrder(_marketOrderWrapper);

        }
    }
}
