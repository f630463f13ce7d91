namespace welvoro.collections.containers
{
    /// <summary>
    /// One bar of trades: prices, volume, and the buy volume less the sell volume.
    /// </summary>
    public class OHLCV
    {
        public OHLCV(long timestamp, double price)
        {
            Timestamp = timestamp;
            Open = High = Low = Close = price;
        }

        public long Timestamp { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public long Volume { get; set; }
        public long VolumeImbalance { get; set; }

        public double Range => High - Low;

        /// <summary>The bar's move from open to close.</summary>
        public double PriceReturn => Close - Open;

        /// <summary>Adds a trade; side is 1 for a buyer's trade and -1 for a seller's.</summary>
        public void AddTrade(double price, long size, int side)
        {
            High = System.Math.Max(High, price);
            Low = System.Math.Min(Low, price);
            Close = price;
            Volume += size;
            VolumeImbalance += side * size;
        }
    }
}
