/*
 * Delivers an order book with its instrument and timestamp to OnOrderBook handlers; the book
 * object is stored as passed in.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.api.com.events
{
    public class OrderBookEventArgs : InstrumentEventArgs
    {
        public readonly AMOrderBook OrderBook;
        public OrderBookEventArgs(long timestamp, IInstrument instrument, AMOrderBook orderBook) : base(timestamp, instrument)
        {
            OrderBook = orderBook;
        }
    }
}
