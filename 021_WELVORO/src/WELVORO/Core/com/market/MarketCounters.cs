/*
 * Keeps running totals of market-data, order-entry, reject, security-definition and fill messages
 * for a market. The counts live in public fields that outside code increments directly, and the
 * properties only read them back.
 */
using welvoro.model.com.market;

namespace welvoro.core.com.market
{
    public class MarketCounters : IMarketCounters
    {
        // Market Data counters
        public long _orderBooks;
        public long _timeAndSales;
        public long _marketEvents;
        public long _heartbeats;

        public long _execReports;

        // Order Entry Messages:
        public long _newOrders;     // includes IOC and FOK which arrive as new orders.
        public long _marketOrders;  // not included in NewOrders.
        public long _orderReplaces;
        public long _orderCancels;

        // rejected messages
        public long _orderRejects;
        public long _cancelRejects;

        public long _securityDefinitions;
        /// <summary>
        /// Actual generated fills
        /// </summary>
        public long _fills;

        public long OrderBooks { get => _orderBooks; }
        public long TimeAndSales { get => _timeAndSales; }
        public long MarketEvents { get => _marketEvents; }
        public long Heartbeats { get => _heartbeats; }
        public long ExecReports { get => _execReports; }
        public long NewOrders { get => _newOrders; }
        public long MarketOrders { get => _marketOrders; }
        public long OrderReplaces { get => _orderReplaces; }
        public long OrderCancels { get => _orderCancels; }
        public long OrderRejects { get => _orderRejects; }
        public long CancelRejects { get => _cancelRejects; }
        public long SecurityDefinitions { get => _securityDefinitions; }
        public long Fills { get => _fills; }

        /// <summary>
        /// Order-entry total: 5 new orders, 2 cancels and 1 replace give 8; market orders and
        /// rejects are left out.
        /// </summary>
        public long TotalOrders { get => _newOrders + _orderCancels + _orderReplaces; }
        /// <summary>
        /// Market-data total covers order books, time and sales and market events only, so
        /// heartbeats are not counted.
        /// </summary>
        public long TotalMD { get => _orderBooks + _timeAndSales + _marketEvents; }
    }

}
