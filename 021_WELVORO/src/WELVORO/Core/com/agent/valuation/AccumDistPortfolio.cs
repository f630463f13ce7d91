/*
 * Decides, once per market open, whether to enter, keep executing or close a position in the first
 * instrument that opens. On open it subscribes to order books and waits for the first two-sided
 * book. That book's midprice goes to a per-instrument ScaleValuator, whose signal drives a
 * PositionExecutor. On close it cancels every active market order. The random draws for execution
 * period, position size and forecast horizon all come from one shared generator.
 */
using welvoro.core.com.agent.execution;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.execution;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using System;
using System.Collections.Generic;

namespace welvoro.core.com.agent.valuation
{
    public class AccumDistPortfolio
    {

        protected AMAgentManager _manager;
        protected AMAgentEventsHandler _events;

        protected (int, int) _forecastRange;
        protected (int, int) _executionRange;
        protected (double, double) _sizeRange;
        protected double _entryThreshold;
        protected ExecutionAlgoEnum[] _accumulationAlgo;
        protected ExecutionAlgoEnum[] _distributionAlgo;

        /// <summary>
        /// GetHandlers fills this lazily, with one valuator, one position executor and one
        /// instrument executor per instrument.
        /// </summary>
        protected Dictionary<IInstrument, (ScaleValuator, PositionExecutor, InstrumentExecutor)> _handlers;
        /// <summary>
        /// Holds the instruments still waiting for a two-sided book since the last open.
        /// HandleOrderBook stays subscribed while any of them remain.
        /// </summary>
        protected Dictionary<IInstrument, bool> _waitingForBooks;
        protected Dictionary<IInstrument, AMOrderBook?> _books;

        private Random _random;
        protected Random Rand { get { return _random ?? (_random = new Random()); } }

        /// <summary>
        /// Each read draws a fresh value. Random.Next excludes the upper bound, so a range of (5,
        /// 10) yields 5 to 9.
        /// </summary>
        protected int ExecutionPeriod { get => Rand.Next(_executionRange.Item1, _executionRange.Item2); }
        /// <summary>
        /// The draw is uniform in [min, max): with a range of (0.1, 0.3), a NextDouble of 0.5 gives
        /// 0.2.
        /// </summary>
        protected double TargetPortfolioPct { get => _sizeRange.Item1 + Rand.NextDouble() * (_sizeRange.Item2 - _sizeRange.Item1); }
        protected int ForecastHorizon { get => Rand.Next(_forecastRange.Item1, _forecastRange.Item2); }

        protected IInstrument _firstInst;
        private double _scaleFactor;

        public AccumDistPortfolio(AMAgentManager manager, AMAgentEventsHandler events, (int, int) forecastRange, (int, int) executionRange, (double, double) sizeRange, ExecutionAlgoEnum[] accumulationAlgo, ExecutionAlgoEnum[] distributionAlgo, double entryThreshold, double scaleFactor)
        {
            _manager = manager;
            _events = events;
            _sizeRange = sizeRange;
            _forecastRange = forecastRange;
            _executionRange = executionRange;
            _entryThreshold = entryThreshold;
            _accumulationAlgo = accumulationAlgo;
            _distributionAlgo = distributionAlgo;
            _scaleFactor = scaleFactor;

            _handlers = new Dictionary<IInstrument, (ScaleValuator, PositionExecutor, InstrumentExecutor)>();
            _waitingForBooks = new Dictionary<IInstrument, bool>();
            _books = new Dictionary<IInstrument, AMOrderBook?>();

            _events.OnMarketOpen += HandleMarketOpen;
            _events.OnMarketClose += HandleMarketClose;
        }

        public void SetRandom(Random random)
        {
            _random = random;
        }

        private void HandleMarketOpen(object sender, InstrumentEventArgs e)
        {
            // Only the first instrument ever seen is tracked, and later opens of other instruments
            // are ignored. The ContainsKey check stops a repeated open from subscribing the
            // handler twice.
            if ((_firstInst == null) || (!_waitingForBooks.ContainsKey(e.Instrument) && (_firstInst == e.Instrument)))
            {
                _events.OnOrderBook += HandleOrderBook;
                _waitingForBooks[e.Instrument] = true;
                if (_firstInst == null)
                {
                    _firstInst = e.Instrument;
                }
            }
        }

        private void HandleMarketClose(object sender, InstrumentEventArgs e)
        {
            _books[e.Instrument] = null;
            // This cancels every active market order the manager holds, not just those for this
            // instrument, and throws if any single cancel fails.
            foreach (var order in _manager.GetActiveMarketOrders())
            {
                if (!_manager.CancelMarketOrder(order.Key))
                {
                    throw new Exception("Unable To Cancel Market Order");
                }
            }
        }

        private void HandleOrderBook(object sender, OrderBookEventArgs e)
        {
            bool res;
            if (_waitingForBooks.TryGetValue(e.Instrument, out res))
            {
                // One-sided books are skipped and the instrument stays waiting, so the valuation
                // uses the first book that has both sides.
                if (!e.OrderBook.HasBothSides())
                {
                    return;
                }

                _books[e.Instrument] = e.OrderBook;
                _waitingForBooks.Remove(e.Instrument);
                CheckValuation(e.Instrument, e.OrderBook.Midprice);
            }

            // The handler unsubscribes once nothing is waiting, so the valuation runs at most once
            // per instrument per open.
            if (_waitingForBooks.Count == 0)
            {
                _events.OnOrderBook -= HandleOrderBook;
            }
        }

        protected void CheckValuation(IInstrument inst, double price)
        {
            var handlers = GetHandlers(inst);
            // A position that is closing is pushed on for another day with no valuation price, and
            // the valuator is not updated.
            var mode = handlers.Item2.CheckPosition();
            if (mode == ExecutionModeEnum.CLOSING)
            {
                handlers.Item2.ExecuteNextDay(double.NaN, true);
                return;
            }

            (int newHorizon, double vol, double bigTheta, double scaledBigTheta) update = handlers.Item1.DailyValuationUpdate(price);
            if (mode == ExecutionModeEnum.NEUTRAL)
            {
                // Entry needs the signal per unit of horizon to reach the threshold. For example,
                // a bigTheta of -0.06 over a 3-day horizon with a threshold of 0.015 gives 0.02,
                // so a short is opened. LastHorizon is read after DailyValuationUpdate has run.
                if ((Math.Abs(update.bigTheta) / handlers.Item1.LastHorizon) >= _entryThreshold)
                {
                    // Size is in signed shares. An account value of 1,000,000 times a drawn 0.1,
                    // divided by a price of 50, rounds to 2000, which is negated when bigTheta is
                    // negative.
                    long size = (long)Math.Sign(update.bigTheta) * (long)Math.Round(_manager.Inventory.AccountValue * TargetPortfolioPct / price);
                    handlers.Item2.InitiatePosition(size, ExecutionPeriod, update.vol);
                } 
            }
            else
            {
                // An expired horizon closes the position, and so does a held position whose sign
                // opposes the new signal. A product of exactly zero does not close it.
                if (update.newHorizon <= 0 || _manager.GetPosition(inst).PositionSize * update.bigTheta < 0)
                {
                    handlers.Item2.ClosePosition(ExecutionPeriod);
                    return;
                }
                else
                {
                    // Any mode other than EXECUTING that reaches this point makes no change.
                    if (mode == ExecutionModeEnum.EXECUTING)
                    {
                        handlers.Item2.ExecuteNextDay(handlers.Item1.LastValuation, true);
                    }
                }
            }   
        }

        protected (ScaleValuator, PositionExecutor, InstrumentExecutor) GetHandlers(IInstrument inst)
        {
            ValueTuple<ScaleValuator, PositionExecutor, InstrumentExecutor> res;
            if (!_handlers.TryGetValue(inst, out res))
            {
                var exec = new InstrumentExecutor(inst, _manager, _events);
                exec.DelayRange = (1, 5);
                
                var posEx = new PositionExecutor(exec, _manager.GetPosition(inst), _accumulationAlgo, _distributionAlgo);

                var val = new ScaleValuator(inst, _manager, exec.DailyBars, _forecastRange, _scaleFactor);
                // The generator is handed over when the handlers are created, so a later SetRandom
                // call does not reach handlers already built.
                exec.SetRandom(Rand);
                posEx.SetRandom(Rand);
                val.SetRandom(Rand);
                res = (val, posEx, exec);
                _handlers[inst] = res;
            }
            return res;
        }
    }
}
