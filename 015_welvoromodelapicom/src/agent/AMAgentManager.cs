/*
 * Declares the services an agent calls on its manager: positions and profit per instrument, order
 * books, passive quotes, market orders keyed by string ids, and named timers. SendPassiveOrders
 * takes only a batch flag and no orders, so it works on passive orders the manager already holds,
 * such as those obtained from NewPassiveOrders or GetPassiveOrders.
 */
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using System.Collections.Generic;

namespace welvoro.model.api.com.agent
{
    public interface AMAgentManager
    {
        IInventory Inventory { get; }
        AMOrderBook GetOrderBookXOwnOrders(IInstrument instrument);

        string Name { get; }

        AMPosition GetPosition(IInstrument instrument);
        Dictionary<IFungibleAsset, AMPosition> GetPositionsByAsset();
        double GetPL(IInstrument instrument);
        double GetPL();


        AMOrderBook GetOrderBookForInstrument(IInstrument instrument);

        AMPassiveOrders GetPassiveOrders(IInstrument instrument);
        AMPassiveOrders NewPassiveOrders();
        void SendPassiveOrders(bool useBatch);


        IDictionary<string, AMMarketOrder> GetActiveMarketOrders();
        /// <summary>
        /// Quantity is signed, as in MarketOrderMethod's examples where +15 buys and -15 sells, and
        /// methodParameter is read according to the chosen method. The returned string matches the
        /// string order ids that CancelMarketOrder takes and GetActiveMarketOrders keys by.
        /// </summary>
        string PlaceMarketOrder(IInstrument instrument, long qty, MarketOrderMethod method, long methodParameter, string comment = "");
        void PlaceMarketEvents(IInstrument instrument, List<AMMarketEvent> marketEvents);
        bool IsMarketAvailableForTrading(IInstrument instrument);
        bool CancelMarketOrder(string orderId);

        /// <summary>
        /// Timers are named by timerId. A one-off delay and a repeating period are both given in
        /// milliseconds, and the same id is then used with HasTimerEvent and CancelTimerEvent.
        /// </summary>
        void ScheduleTimerEvent(string timerId, long delayMs);
        void SchedulePeriodicTimerEvent(string timerId, long periodicityMs);
        bool HasTimerEvent(string timerId);
        void CancelTimerEvent(string timerId);


        void ProcessBaseLoggers(long timestamp);
        void ProcessLogForInstrument(long timestamp, IInstrument instrument);
        bool HasPendingAsks(IInstrument instrument);
        bool HasPendingBids(IInstrument instrument);
        bool HasPendingOrders(IInstrument instrument);
        bool HasPendingMarketOrderCancels(IInstrument instrument);

    }
}
