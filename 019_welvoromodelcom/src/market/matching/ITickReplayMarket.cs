/*
 * Declares a replay market that extends the base market contract and order-response processing,
 * and is configured through Init with a replay market config. Recorded order books, time-and-sales
 * and market events arrive through the ProcessMDEvent overloads, each stamped with a long
 * timestamp and an instrument. It exposes a linked matching engine market, whose own contract
 * holds a TickReplayMarket property pointing back to it. It also exposes per-instrument trading
 * status, passive orders and an instrument map.
 */
using System.Collections.Generic;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent.replay;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.com.utility;

namespace welvoro.model.com.market.matching
{
    public interface ITickReplayMarket : IMarket, IOrderResponseProcessor
    {
        //-----------------------------------------------------------------
        bool Init(IReplayMarketConfig config);
        /// <summary>
        /// 在模拟市场中，将输入的市场数据 处理 / draw / 发布
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <param name="instrument"></param>
        /// <param name="book"></param>
        void ProcessMDEvent(long timeStamp, IInstrument instrument, IOrderBook book);

        void ProcessMDEvent(long timeStamp, IInstrument instrument, ITimeAndSales timeAndSales);

        void ProcessMDEvent(long timeStamp, IInstrument instrument, AMMarketEvent mEvent);


        /**
         * Publish the OrderBook for the input Instrument.
         * 
         * @param instrument The instrument for which to publish the order book.
         */
        void PublishOrderBook(IInstrument instrument);

        IMatchingEngineMarket MatchingEngineMarket { get; }

        void SendMarketEvent(IInstrument instrument, AMMarketEvent mEvent);
        void AddMarketEvent(IInstrument instrument, AMMarketEvent mEvent);

        int getRNGSeed();

        IDictionary<IInstrument, IInstrument> InstrumentMap { get; }

        SecurityTradingStatusEnum LastTradingStatus(IInstrument instrument);

        /// <summary>
        /// Takes only an instrument and no agent, unlike the per-agent passive order lookups in
        /// IMarket.
        /// </summary>
        AMPassiveOrders GetPassiveOrdersForTRS(IInstrument inst);

        IReplayAgent ReplayAgent { get; set; }

        string ParamString { get;  }


        List<IInstrument> MESInstruments
        {
            get;
        }

        /// <summary>
        /// Has the same signature as IMarket.GetClock, so one public implementation satisfies both.
        /// </summary>
        IClock GetClock();

    }
}
