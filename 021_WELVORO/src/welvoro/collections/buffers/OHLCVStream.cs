using welvoro.collections.containers;

namespace welvoro.collections.buffers
{
    /// <summary>
    /// Builds bars from trades; closing a bar adds it and its figures to windows of the given
    /// lookback.
    /// </summary>
    public class OHLCVStream
    {
        private OHLCV? _current;

        public OHLCVStream(int lookback)
        {
            OHLCVs = new CircularBuffer<OHLCV>(lookback);
            Closes = new DoubleStream(lookback);
            Ranges = new DoubleStream(lookback);
            CloseCloseReturns = new DoubleStream(lookback);
            VolumeImbalances = new DoubleStream(lookback);
            Volumes = new DoubleStream(lookback);
        }

        public CircularBuffer<OHLCV> OHLCVs { get; }
        public DoubleStream Closes { get; }
        public DoubleStream Ranges { get; }

        /// <summary>The price change from one bar's close to the next one's.</summary>
        public DoubleStream CloseCloseReturns { get; }
        public DoubleStream VolumeImbalances { get; }
        public DoubleStream Volumes { get; }

        public void AddTrade(long timestamp, double price, long size, int side)
        {
            _current ??= new OHLCV(timestamp, price);
            _current.AddTrade(price, size, side);
        }

        /// <summary>Closes the bar being built; null when no trade came since the last close.</summary>
        public OHLCV? CloseBar()
        {
            OHLCV? bar = _current;
            if (bar == null) return null;
            if (OHLCVs.Length > 0)
            {
                CloseCloseReturns.Add(bar.Close - OHLCVs.LastT.Close);
            }
            OHLCVs.Add(bar);
            Closes.Add(bar.Close);
            Ranges.Add(bar.Range);
            VolumeImbalances.Add(bar.VolumeImbalance);
            Volumes.Add(bar.Volume);
            _current = null;
            return bar;
        }

        /// <summary>Drops the bars and the bar being built.</summary>
        public void ResetStreams()
        {
            _current = null;
            OHLCVs.Clear();
            Closes.Clear();
            Ranges.Clear();
            CloseCloseReturns.Clear();
            VolumeImbalances.Clear();
            Volumes.Clear();
        }
    }
}
