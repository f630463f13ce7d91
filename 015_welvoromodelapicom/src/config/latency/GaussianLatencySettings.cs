/*
 * Draws random latencies around configured means for orders from the agent and for data to the
 * agent, using the given Random through RandomUtils.BoxMullerGaussian. Orders to the agent get
 * just the minimum latency.
 */
using welvoro.collections.utils;
using System;

namespace welvoro.model.api.com.config.latency
{
    public class GaussianLatencySettings : AMLatencySettings
    {

        private long _orderFromAgentNanosMean;
        private long _orderToAgentNanosMean;
        private long _dataToAgentNanosMean;
        private double _stdev;
        private double _orderToAgentScale;
        private double _dataToAgentShape;
        private double _dataToAgentScale;
        private long _minLatencyNanos;
        private Random _random;

        public GaussianLatencySettings(long orderFromAgentNanosMean, long orderToAgentNanosMean, long dataToAgentNanosMean, long minLatencyNanos, double stdev, Random random)
        {
            _random = random;
            _minLatencyNanos = minLatencyNanos;
            _orderFromAgentNanosMean = orderFromAgentNanosMean;
            _orderToAgentNanosMean = orderToAgentNanosMean;
            _dataToAgentNanosMean = dataToAgentNanosMean;
            _stdev = stdev;
        }


        public long OrderFromAgentNanos()
        {
            // Computes |mean - min + mean*z*stdev| + min, with z the Box-Muller draw. stdev is
            // therefore relative to the mean, and the result is never below min. Example: mean
            // 1000, min 200, stdev 0.1 and z 0.5 give |800 + 50| + 200 = 1050.
            return ((long)(Math.Abs(_orderFromAgentNanosMean - _minLatencyNanos + _orderFromAgentNanosMean *
                RandomUtils.BoxMullerGaussian(_random) * _stdev))) + _minLatencyNanos;
        }

        public long OrderToAgentNanos()
        {
            return _minLatencyNanos;
        }

        public long DataToAgentNanos()
        {
            // Same formula as OrderFromAgentNanos, using the data-to-agent mean.
            return ((long)(Math.Abs(_dataToAgentNanosMean - _minLatencyNanos + _dataToAgentNanosMean *
                RandomUtils.BoxMullerGaussian(_random) * _stdev))) + _minLatencyNanos;
        }


    }

}
