/*
 * Base for engines that take injected market data (an order book, time-and-sales or market events)
 * alongside orders. The base engine lets these match in any trading status and in a single pass.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.market.matching;

namespace welvoro.core.com.market.matching.engine
{
    public abstract class MatchingEngineFast : MatchingEngine, IMatchingEngineFast
    {
       
        public MatchingEngineFast
        (
            MatchingEngineMarket  parentMarket,
            MatchingEngineConfig  config
        ) : base(parentMarket, config)
        {
        }

        public abstract void InjectMD(AMMarketEvent me);

        public abstract void InjectMD(IOrderBook ob);

        public abstract void InjectMD(ITimeAndSales ts);
    }
}
