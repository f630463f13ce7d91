using System.Collections.Generic;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.marketdata;

namespace welvoro.model.com.financial.orders
{
    /// <summary>
    /// The cancels, replaces, new orders and market events for one instrument, processed together.
    /// </summary>
    public interface IOrderBatch : IOrder
    {
        List<IOrder> OrderCancels { get; }
        List<IOrder> OrderReplaces { get; }
        List<IOrder> VirtualOrderSingles { get; set; }
        List<AMMarketEvent> MarketEvents { get; }

        // this is the current status of the instrumnet/security instance for which this
        // batch is to be processed.  We use this field to manage the process the order
        // at whe point in time we recieve the batch.
        SecurityTradingStatusEnum SecurityTradingStatus { get; set; }
        IInstrument Instrument { get; set; }
        IOrderResponseProcessor Sender { get; set; }

        /// <summary>
        /// The largest order book size to apply while processing this batch.
        /// </summary>
        int OrderBookMaxSize { get; set; }

        void AddOrderCancel(IOrder td);
        void AddOrderReplace(IOrder td);
        void AddNewOrder(IOrder td);
        void AddMarketEvent(AMMarketEvent me);

        /// <summary>
        /// True when the batch holds nothing to process.
        /// </summary>
        bool IsEmpty();
    }
}
