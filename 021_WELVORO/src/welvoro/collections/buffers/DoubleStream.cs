using System;
using System.Linq;

namespace welvoro.collections.buffers
{
    /// <summary>
    /// A window of the last values with their statistics; the exponential average runs over every
    /// value added, weighted 2/(window+1).
    /// </summary>
    public class DoubleStream : CircularBuffer<double>
    {
        private readonly double _alpha;
        private double _ema;

        public DoubleStream(int maxSize) : base(maxSize)
        {
            _alpha = 2.0 / (getMaxSize() + 1);
        }

        public override void Add(double value)
        {
            _ema = getLength() == 0 ? value : _alpha * value + (1 - _alpha) * _ema;
            base.Add(value);
        }

        public double getMean() => getLength() == 0 ? 0 : this.Average();

        public double getEMA() => _ema;

        /// <summary>Sample standard deviation about the mean; zero below two values.</summary>
        public double getStdDev()
        {
            int n = getLength();
            if (n < 2) return 0;
            double mean = getMean();
            return Math.Sqrt(this.Sum(v => (v - mean) * (v - mean)) / (n - 1));
        }

        /// <summary>Root mean square, the deviation about zero.</summary>
        public double getStdDevMeanless() => getLength() == 0 ? 0 : Math.Sqrt(this.Sum(v => v * v) / getLength());

        /// <summary>How many deviations the value lies from the mean; zero when they are all equal.</summary>
        public double getZscore(double value)
        {
            double sd = getStdDev();
            return sd == 0 ? 0 : (value - getMean()) / sd;
        }
    }
}
