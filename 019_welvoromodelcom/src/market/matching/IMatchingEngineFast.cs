/*
 * Extends the matching engine with direct injection of market events, order books and
 * time-and-sales.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.marketdata;

namespace welvoro.model.com.market.matching
{

    public interface IMatchingEngineFast : IMatchingEngine
    {
        void InjectMD(AMMarketEvent me);

        void InjectMD(IOrderBook ob);

        void InjectMD(ITimeAndSales ts);

    }


}
