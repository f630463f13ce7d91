/*
 * Sets a valuation at a fixed multiple of the price whenever the agent's position in the
 * instrument is flat. Otherwise it keeps that target and counts the horizon down each day.
 * Volatility and the scaler are constants of 1, so the scaled and plain percentage gaps are always
 * equal.
 */
using welvoro.collections.buffers;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.valuation;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.valuation {
    public class ScaleValuator : IValuator {
        public double LastValuation { get; private set; }
        public double LastScaledPctDiff { get; private set; }
        public double LastPctDiff { get; private set; }
        public int LastHorizon { get; private set; }
        public double LastVolScaler { get; } = 1;
        public double LastVolatility { get; }

        private IInstrument _inst;
        private AMAgentManager _manager;
        private OHLCVStream _dailyBars;
        private (int, int) _forecastRange;
        private double _scaleFactor;
        private Random? _random;
        private Random Rand {
            // allow seeding
            get { return _random ?? (_random = new Random()); }
        }
        public ScaleValuator(IInstrument inst, AMAgentManager manager, OHLCVStream dailyBars, (int, int) forecastRange, double scaleFactor) {
            _inst = inst;
            _manager = manager;
            _dailyBars = dailyBars;
            _forecastRange = forecastRange;
            _scaleFactor = scaleFactor;
            LastVolatility = 1;
        }

        public (int, double, double, double) DailyValuationUpdate(double price, int? horizon = null) {
            var position = _manager.GetPosition(_inst);
            if (position.isFlat()) {
                // A new horizon and target are drawn on every update while flat, not just once, so
                // the valuation follows the price until a position exists.
                LastHorizon = horizon ?? Rand.Next(_forecastRange.Item1, _forecastRange.Item2);
                // With scale factor 1.05 and price 200, the valuation is 210 and both gaps are
                // 0.05. The target stays fixed while a position is open, even as the price moves.
                LastValuation = price * _scaleFactor;
                LastScaledPctDiff = (LastValuation - price) / price;
                LastPctDiff = LastScaledPctDiff;
            } else {
                LastHorizon -= 1;
                LastScaledPctDiff = (LastValuation - price) / price;
                LastPctDiff = LastScaledPctDiff;
            }

            return new(LastHorizon, LastValuation, LastPctDiff, LastScaledPctDiff);
        }

        public void SetRandom(Random random) {
            _random = random;
        }

        public (double, double) CalcPctDiffs(double price) {
            return (
                (LastValuation - price) / price,
                (LastValuation - price) / price
            );
        }
    }
}
