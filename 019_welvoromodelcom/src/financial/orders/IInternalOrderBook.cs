/*
 * Internal order book for virtual orders: add, replace and cancel them, match them against a map
 * from string key to a price and quantity pair, and produce an IOrderBook.
 */
using welvoro.model.com.financial.marketdata;
using System.Collections.Generic;

namespace welvoro.model.com.financial.orders
{
    public interface IInternalOrderBook
    {

        IVirtualOrderSingle AddOrder(IVirtualOrderSingle vos, bool forceProcess);

        IVirtualOrderSingle ReplaceOrder(IOrderReplace or);

        IVirtualOrderSingle CancelOrder(IOrderCancel oc);

        List<IVirtualOrderSingle> MatchOrders(Dictionary<string, KeyValuePair<double, long>> keyQtyMap);

        IOrderBook GetOrderBook(IOrderBook book);
    }
}
