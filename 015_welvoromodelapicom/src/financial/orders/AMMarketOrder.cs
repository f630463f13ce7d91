/*
 * State of a market order: signed amount, method and its parameter, filled amount, average fill
 * price, inside price, and a cancel-in-progress flag.
 */
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.api.com.financial.orders
{
    public interface AMMarketOrder
    {
        IInstrument Inst { get; }
        long Amount { get; set; }
        long Param { get; }
        double AvgPriceFilled { get; set; }
        long FilledAmount { get; set; }
        MarketOrderMethod Method { get; }
        bool CancelInProgress { get; set; }
        double InsidePrice { get; set; }
        string Comment { get; }
    }
}
