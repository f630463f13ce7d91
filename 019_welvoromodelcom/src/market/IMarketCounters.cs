/*
 * Exposes read-only long counters: market-data kinds first, then order messages, security
 * definitions and fills, plus two totals named for orders and market data.
 */
using welvoro.model.com.utility;

namespace welvoro.model.com.market
{

    public interface IMarketCounters
    {
        long OrderBooks { get; }
        long TimeAndSales { get; }
        long MarketEvents { get; }
        long Heartbeats { get; }
        
        long NewOrders { get; }
        long MarketOrders { get; }
        long OrderReplaces { get; }
        long OrderCancels { get; }
        long OrderRejects { get; }
        long CancelRejects { get; }
        long SecurityDefinitions { get; }
        long Fills { get; }

        long TotalOrders { get; }
        long TotalMD { get; }
    }

}
