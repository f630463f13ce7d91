/*
 * Market session states, numbered from 0 in declaration order, not by the feed codes shown; OPEN
 * equals Open, and CLOSED and Closed equal Close, so those names share one value.
 */
namespace welvoro.model.com.financial.marketdata.marketevent.eums
{
    public enum MarketStateTypeEnum
    {
        Open                    // nyseez "1"
        , Close                 // nyseez "2"
        , OutcryOpen            // nyseez "8"
        , OutcryClose           // nyseez "9"
        , HaltStart            // nyseez "3"
        , HaltStop             // nyseez "4"
        , PreOpen
        , AfterClose
        , OPEN = Open
        , CLOSED = Close
        , Closed = Close
    }
}
