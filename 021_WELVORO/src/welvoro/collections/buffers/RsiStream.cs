using System;
using welvoro.collections.containers;

namespace welvoro.collections.buffers
{
    /// <summary>
    /// Bars with the relative strength index of their closes over the lookback, averaged the
    /// Wilder way.
    /// </summary>
    public class RsiStream
    {
        private readonly int _lookback;
        private double _avgGain;
        private double _avgLoss;
        private int _changes;

        public RsiStream(int lookback)
        {
            _lookback = Math.Max(1, lookback);
            Stream = new OHLCVStream(lookback);
        }

        public OHLCVStream Stream { get; }

        public bool IsRSIReady => _changes >= _lookback;

        public double RSI => RsiOf(_avgGain, _avgLoss);

        public void AddTrade(long timestamp, double price, long size, int side)
        {
            Stream.AddTrade(timestamp, price, size, side);
        }

        public OHLCV? CloseBar()
        {
            double? previous = Stream.OHLCVs.Length > 0 ? Stream.OHLCVs.LastT.Close : null;
            OHLCV? bar = Stream.CloseBar();
            if (bar != null && previous.HasValue)
            {
                double change = bar.Close - previous.Value;
                _changes++;
                int n = Math.Min(_changes, _lookback);
                _avgGain += (Math.Max(change, 0) - _avgGain) / n;
                _avgLoss += (Math.Max(-change, 0) - _avgLoss) / n;
            }
            return bar;
        }

        /// <summary>
        /// The price change of the next bar that would bring the index to target; direction 1
        /// asks for a rise and -1 for a fall.
        /// </summary>
        public double CalcReturnToX(double target, int direction)
        {
            double n = _lookback;
            double gain = _avgGain * (n - 1);
            double loss = _avgLoss * (n - 1);
            target = Math.Clamp(target, 0.01, 99.99);
            double ratio = target / (100 - target);
            // A rise x gives (gain + x) / loss = ratio; a fall x gives gain / (loss + x) = ratio.
            return direction > 0 ? ratio * loss - gain : -(gain / ratio - loss);
        }

        public void ResetStreams()
        {
            Stream.ResetStreams();
            _avgGain = 0;
            _avgLoss = 0;
            _changes = 0;
        }

        private static double RsiOf(double gain, double loss)
        {
            return loss == 0 ? 100 : 100 - 100 / (1 + gain / loss);
        }
    }
}
