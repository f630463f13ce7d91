/*
 * Keeps a pair's value as price(A)/price(B) from top-of-book quotes, sampled on each timer tick
 * into two rolling windows, one for buying A against B and one for selling A against B. On each
 * order-book event for either leg, it prices the same trades at full size through the book and
 * z-scores them against those windows. It then decides to go long A and short B, the reverse, or
 * flat. Changes in the targets are reported through the callback given to the constructor.
 */
using System;
using System.Collections.Generic;
using welvoro.collections.buffers;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.agents.pairstrader
{
    public class SimpleSpread
    {
        private IInstrument _a;
        private IInstrument _b;
        private double _zThreshold;
        private Action<IInstrument, int, IInstrument, int> _updateTargets;
        private AMAgentManager _manager;
        private Dictionary<IInstrument, int> _worksize;
        private Dictionary<IInstrument, double?> _volatility;

        private DoubleStream _longSpread;
        private DoubleStream _shortSpread;

        private int _targetA;
        private int _targetB;

        public SimpleSpread(IInstrument a, IInstrument b, int lookback, double zThreshold, 
            Dictionary<IInstrument, int> worksize, Dictionary<IInstrument, double?> volatility,
            Action<IInstrument, int, IInstrument, int> updateTargets, AMAgentManager manager)
        {
            _a = a;
            _b = b;
            _zThreshold = zThreshold;
            _updateTargets = updateTargets;
            _manager = manager;
            _worksize = worksize;
            _volatility = volatility;

            _longSpread = new DoubleStream(lookback);
            _shortSpread = new DoubleStream(lookback);
            _targetA = 0;
            _targetB = 0;
        }
        
        public void HandleOrderBook(object sender, OrderBookEventArgs e)
        {
            // Reference comparison, so only the same instrument objects passed to the constructor
            // count.
            if (e.Instrument != _a && e.Instrument != _b)
            {
                return;
            }

            // A flat B has no volatility to hedge by, so the pair waits until it has some.
            if (_volatility[_a] == null || !(_volatility[_b] > 0))
            {
                return;
            }

            // Both windows are always filled together in SampleSpread, so checking one is enough.
            // A non-null volatility for A means UpdateVolatilities has also set its work size.
            if (!_longSpread.isFull())
            {
                return;
            }
            
            var bookA = _manager.GetOrderBookForInstrument(_a);
            var bookB = _manager.GetOrderBookForInstrument(_b);

            if (!bookA.HasBothSides() || !bookB.HasBothSides())
            {
                return;
            }

            // These spreads price the whole intended trade through the book rather than the best
            // quote.
            var longSpread = CalculateLongSpreadWithImpact(bookA, bookB);
            var longZscore = _longSpread.getZscore(longSpread);
            var shortSpread = CalculateShortSpreadWithImpact(bookA, bookB);
            var shortZscore = _shortSpread.getZscore(shortSpread);

            var targetA = _targetA;
            var targetB = _targetB;

            // With a work size of 1,000, a volatility of 0.02 for A and 0.01 for B, the long entry
            // targets +1,000 A and -2,000 B. The leg B size is cast to int, which cuts off any
            // fraction.
            if (longZscore <= -_zThreshold && shortZscore < 0)
            {
                targetA = _worksize[_a];
                targetB = (int)(-1 * _worksize[_a] * _volatility[_a] / _volatility[_b]);
            }
            
            if (shortZscore >= _zThreshold && longZscore > 0) 
            {
                targetA = -1*_worksize[_a];
                targetB = (int)(_worksize[_a] * _volatility[_a] / _volatility[_b]);
            }

            // The && binds tighter than ||. A long or short position is flattened once its exit
            // spread crosses zero. A fresh entry from this event has signs that stop it being
            // undone here.
            if (shortZscore > 0 && (targetA > 0 || targetB < 0) ||
                longZscore < 0 && (targetA < 0 || targetB > 0))
            {
                targetA = 0;
                targetB = 0;
            }

            // Only the change is reported. If a long position is held at 1,000 and the work size
            // grows to 1,200 while the entry still holds, the change is +200 for A.
            var orderSizeA = targetA - _targetA;
            var orderSizeB = targetB - _targetB;

            if (orderSizeA != 0 || orderSizeB != 0)
            {
                _updateTargets(_a, orderSizeA, _b, orderSizeB);
                _targetA = targetA;
                _targetB = targetB;
            }
        }

        /// <summary>
        /// Called on each timer tick. If either book lacks a side, the tick is skipped, so the
        /// windows may take more than the lookback number of ticks to fill.
        /// </summary>
        public void SampleSpread()
        {
            var bookA = _manager.GetOrderBookForInstrument(_a);
            var bookB = _manager.GetOrderBookForInstrument(_b);

            if (!bookA.HasBothSides() || !bookB.HasBothSides())
            {
                return;
            }

            _longSpread.Add(CalculateLongSpread(bookA, bookB));
            _shortSpread.Add(CalculateShortSpread(bookA, bookB));
        }

        private double CalculateLongSpreadWithImpact(AMOrderBook bookA, AMOrderBook bookB)
        {
            var size = _worksize[_a];
            // A volatility ratio sizes leg B so that both legs carry similar volatility. PriceTo
            // gets a signed size, positive for leg A and negative for leg B here.
            double? ratio = _volatility[_a] / _volatility[_b];
            var priceA = bookA.PriceTo(size, true);
            var priceB = bookB.PriceTo((int) (-1 * (size * ratio)), true);
            return priceA / priceB;
        }
        
        private double CalculateShortSpreadWithImpact(AMOrderBook bookA, AMOrderBook bookB)
        {
            var size = _worksize[_a];
            double? ratio = _volatility[_a] / _volatility[_b];
            var priceA = bookA.PriceTo(-size, true);
            var priceB = bookB.PriceTo((int) (size * ratio), true);
            return priceA / priceB;
        }
        
        /// <summary>
        /// Uses the cost of buying A (ask) against selling B (bid). CalculateShortSpread reverses
        /// this.
        /// </summary>
        private double CalculateLongSpread(AMOrderBook bookA, AMOrderBook bookB)
        {
            var priceA = bookA.BestAsk.Price;
            var priceB = bookB.BestBid.Price;
            return priceA / priceB;
        }
        
        private double CalculateShortSpread(AMOrderBook bookA, AMOrderBook bookB)
        {
            var priceA = bookA.BestBid.Price;
            var priceB = bookB.BestAsk.Price;
            return priceA / priceB;
        }
    }
}
