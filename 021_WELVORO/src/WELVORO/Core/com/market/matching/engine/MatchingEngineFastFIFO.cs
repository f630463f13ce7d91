/*
 * A fast engine whose matching rule and every market-data injection throw NotSupportedException.
 * Any path that reaches GetMatches therefore fails, such as a new order with a non-delayed time in
 * force or a price-changing replace. Enqueue writes that error to the console before rethrowing
 * it.
 */
using System;
using System.Collections.Generic;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders;

namespace welvoro.core.com.market.matching.engine
{
    public class MatchingEngineFastFIFO : MatchingEngineFast
    {
        public MatchingEngineFastFIFO
        (
            MatchingEngineMarket  parentMarket,
            MatchingEngineConfig  config
        ) : base(parentMarket, config)
        {
        }

        protected override Dictionary<string, KeyValuePair<double, long>> GetMatches(IVirtualOrderSingle vos)
        {
            throw new NotSupportedException("The fast FIFO engine has no matching rule");
        }

        public override void InjectMD(AMMarketEvent me)
        {
            throw new NotSupportedException("The fast FIFO engine takes no market data");
        }

        public override void InjectMD(IOrderBook ob)
        {
            throw new NotSupportedException("The fast FIFO engine takes no market data");
        }

        public override void InjectMD(ITimeAndSales ts)
        {
            throw new NotSupportedException("The fast FIFO engine takes no market data");
        }
    }   
}
