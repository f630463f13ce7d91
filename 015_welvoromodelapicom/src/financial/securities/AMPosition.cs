/*
 * Tracks one instrument's position: size, average price, closed profit, trade counts and the last
 * trade. Open profit can be taken from a price or from an order book. ResetPositionTo overwrites
 * size and price, and closed profit goes to zero unless a value is given.
 */
using welvoro.model.api.com.financial.marketdata;

namespace welvoro.model.api.com.financial.securities
{
    public interface AMPosition
    {
        long PositionSize { get; set; }
        double AveragePrice { get; set; }
        double ClosedPL { get; set; }
        long LastTradeQty { get; set; }
        long LastTradeTime { get; set; }
        /// <summary>
        /// Total quantity traded
        /// </summary>
        long TotalSharesTraded { get; set; }
        /// <summary>
        /// Total number of trades traded
        /// </summary>
        long TotalNumTrades { get; set; }
        /// <summary>
        /// Last trade price
        /// </summary>
        double LastPx { get; set; }
        bool isFlat();
        bool isLong();
        bool isShort();
        double OpenPL(AMOrderBook book);
        double OpenPL(double price);
        double OpenPLPct(double price);
        double TotalPL(AMOrderBook book);
        /// <summary>
        /// LastPositionChange and LastClosedPLChange are read-only, unlike the other properties.
        /// </summary>
        long LastPositionChange { get; }
        double LastClosedPLChange { get; }
        void ResetPositionTo(long positionSize, double averagePrice, double closedPL = 0);

    }
}
