/*
 * Produces a random price valuation for one instrument and holds it for a random number of days,
 * along with a volatility and a range-based scaling of the gap between valuation and price.
 * DailyValuationUpdate runs once per day. It refreshes volatility and the scaler from the daily
 * bars, draws a new target when the horizon has run out or else counts it down, and then
 * recomputes the gaps through CalcPctDiffs. SetValuation lets a caller impose a shared target
 * instead.
 */
using welvoro.collections.buffers;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.valuation;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.valuation {
    public class RandomValuator : IValuator {

        public double LastValuation { get; private set; }
        public double LastScaledPctDiff { get; private set; }
        public double LastPctDiff { get; private set; }
        public int LastHorizon { get; private set; }
        public double LastVolScaler { get; private set; } = 1;
        public double LastVolatility { get; private set; }

        private double _DEFAULT_VOL;
        private IInstrument _inst;
        private AMAgentManager _manager;
        private OHLCVStream _dailyBars;
        private (int, int) _forecastRange;
        private Random Rand {
            // allow seeding
            get { return _random ?? (_random = new Random()); }
        }
        private Random? _random;

        public OHLCVStream DailyBars {
            get { return _dailyBars; }
        }
        public RandomValuator(IInstrument inst, AMAgentManager manager, OHLCVStream dailyBars, (int, int) forecastRange, double defaultVol) {
            _inst = inst;
            _manager = manager;
            _dailyBars = dailyBars;
            _forecastRange = forecastRange;
            _DEFAULT_VOL = defaultVol;
            LastHorizon = 0;
            LastVolatility = 1;
        }
        // returns (horizon, valuation, pct diff, scaled pct diff) after setting them
        public (int, double, double, double) DailyValuationUpdate(double price, int? horizon = null) {
            var position = _manager.GetPosition(_inst);

            // update volatility
            double vol;
            if (_dailyBars.Closes.getLength() < 3) {
                vol = price * _DEFAULT_VOL;
            } else {
                vol = _dailyBars.CloseCloseReturns.getStdDev();
            }
            // Volatility is floored at price * _DEFAULT_VOL, so with price 100 and a default of
            // 0.01 it never falls below 1.
            if (vol / price < _DEFAULT_VOL) {
                vol = price * _DEFAULT_VOL;
            }
            LastVolatility = vol;

            // update h/v ratio if spans exist
            if (_dailyBars.Closes.getLength() > 2) {
                // Ratio of the latest bar range to the mean range, so a day with twice the usual
                // range doubles the scaled gap.
                LastVolScaler = _dailyBars.Ranges.getLastT() / _dailyBars.Ranges.getMean();
            }

            if (LastHorizon <= 0) {
                // isNew() - set valuation
                LastHorizon = horizon ?? Rand.Next(_forecastRange.Item1, _forecastRange.Item2);
                // Maps a uniform draw to [0.7, 1.3): a draw of 0.75 gives 1.15, so price 100 gets
                // valuation 115.
                var pctDiff = 1 + 2 * (Rand.NextDouble() - 0.5) * 30 / 100;  // uniform on +/-30%
                LastValuation = price * pctDiff;
            } else {
                // The horizon drops by one per daily update until it reaches zero, and the next
                // update then draws a new target.
                LastHorizon -= 1;
            }

            // calc pct diff
            var (diff, theta_diff) = CalcPctDiffs(price);
            LastPctDiff = diff;
            LastScaledPctDiff = theta_diff;

            return


                (LastHorizon,
                LastValuation,
                LastPctDiff,
                LastScaledPctDiff);

        }

        public void SetValuation(double price, double pctDiff, int forecastHorizon) {
            // pctDiff is a fractional gap: price 100 and pctDiff 0.05 give valuation 105.
            LastValuation = price * pctDiff + price;
            var (pct_diff, thetaDiff) = CalcPctDiffs(price);
            LastPctDiff = pct_diff;
            LastScaledPctDiff = thetaDiff;
            LastHorizon = forecastHorizon;
        }

        public (double, double) CalcPctDiffs(double price) {
            return (
                (LastValuation - price) / price,
                LastVolScaler * (LastValuation - price) / price
            );
        }

        public void SetRandom(Random random) {
            _random = random;
        }
    }
}
