/*
 * Declares replay logic that is fed timestamped book changes, time-and-sales prints and market
 * events for one instrument per call. It holds the passive orders, the replay market, an integer
 * RNG seed and a parameter string, all settable, and it maps one order wrapper to another for
 * quantity reduction.
 */
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities;
using welvoro.model.com.market.matching;

namespace welvoro.model.com.agent.replay.logic
{
    public interface IReplayLogic
    {
        AMPassiveOrders PassiveOrders { get; set; }
        void processBookChange(long timestamp, IInstrument instrument, IOrderBook book);
        void processTimeAndSales(long timestamp, IInstrument instrument, ITimeAndSales timeAndSales);
        void processMarketEvent(long timestamp, IInstrument instrument, api.com.financial.marketdata.AMMarketEvent mEvent);
        IOrderWrapper getNextOrderForQtyReduction(IOrderWrapper order);
        ITickReplayMarket ReplayMarket { get; set; }
        int RngSeed { get; set; }
        string Params { get; set; }
    }
}
