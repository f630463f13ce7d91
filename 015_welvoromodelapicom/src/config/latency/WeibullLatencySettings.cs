/*
 * Samples latencies from Weibull distributions from MathNet.Numerics, shifted up by a minimum
 * latency, for orders from the agent and for data to the agent. Orders to the agent return just
 * the minimum. The constructor turns each configured mean into a Weibull scale, so the shifted
 * samples average to that mean.
 */
using MathNet.Numerics.Distributions;
using MathNet.Numerics;
using System;

namespace welvoro.model.api.com.config.latency
{
    public class WeibullLatencySettings : AMLatencySettings
    {

        private double _orderFromAgentShape;
        private double _orderFromAgentScale;
        private double _orderToAgentShape;
        private double _orderToAgentScale;
        private double _dataToAgentShape;
        private double _dataToAgentScale;
        private long _minLatencyNanos;
        private Random _random;

        public WeibullLatencySettings(long orderFromAgentNanosMean, double orderFromAgentShape, long orderToAgentNanosMean, double orderToAgentShape, long dataToAgentNanosMean, double dataToAgentShape, long minLatencyNanos, Random random)
        {
            _random = random;
            _minLatencyNanos = minLatencyNanos;

            _orderFromAgentShape = orderFromAgentShape;
            // Only the part above the minimum is modelled: the minimum is subtracted before the
            // scale is derived and added back after sampling.
            _orderFromAgentScale = GetWeibullScaleFromMean(orderFromAgentNanosMean - _minLatencyNanos, _orderFromAgentShape);

            _orderToAgentShape = orderToAgentShape;
            _orderToAgentScale = GetWeibullScaleFromMean(orderToAgentNanosMean - _minLatencyNanos, _orderToAgentShape);

            _dataToAgentShape = dataToAgentShape;
            _dataToAgentScale = GetWeibullScaleFromMean(dataToAgentNanosMean - _minLatencyNanos, _dataToAgentShape);
        }

        private double GetWeibullScaleFromMean(double mean, double shape)
        {
            // A Weibull mean is scale * Gamma(1 + 1/shape), so scale = mean / Gamma(1 + 1/shape).
            // Example: shape 1 gives Gamma(2) = 1, so the scale equals the mean; shape 2 gives
            // Gamma(1.5) ≈ 0.886, so a mean of 886 gives a scale of about 1000.
            return mean / SpecialFunctions.Gamma(1.0 + 1.0 / shape);
        }

        public long OrderFromAgentNanos()
        {
            // The sample is truncated to whole nanoseconds before the minimum is added.
            return ((long)Weibull.Sample(_random, _orderFromAgentShape, _orderFromAgentScale)) + _minLatencyNanos;
        }

        public long OrderToAgentNanos()
        {
            return _minLatencyNanos;
        }

        public long DataToAgentNanos()
        {
            return ((long)Weibull.Sample(_random, _dataToAgentShape, _dataToAgentScale)) + _minLatencyNanos;

        }

    }
}
