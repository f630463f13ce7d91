/*
 * Tracks one instrument's trades as daily OHLCV bars and, on request, starts an allocation
 * algorithm for it after a random delay. InitiateAllocation stores the algorithm kind, the size
 * and the allocation settings, subscribes to timer events and schedules a start timer. When that
 * timer fires, the kind picks a rate and a ParticipateAllocationAlgo is built with the stored
 * settings and the shared targeter, then the timer handler detaches. Trades on the instrument feed
 * the bars throughout, and each market close for the instrument closes the current algorithm's day
 * and the running bar.
 */
using welvoro.collections.buffers;
using welvoro.collections.time;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.agent.execution;
using System;
using welvoro.core.com.agent.portfolio;

namespace welvoro.core.com.agent.execution
{
    public class InstrumentAllocator
    {
        /// <summary>
        /// Start delay bounds in minutes; the upper bound is excluded, so the delay is 1 to 299
        /// minutes.
        /// </summary>
        public (int, int) DelayRange { get; set; } = (1, 300);

        /// <summary>
        /// The timer id includes the symbol, so start timers of other instruments on the same event
        /// handler are ignored.
        /// </summary>
        private String _startExecTimer;

        private IInstrument _inst;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _events;

        private double _currentValuation = double.NaN;
        private OHLCVStream _dailyBars;

        /// <summary>
        /// Mean volume over the kept daily bars, or NaN before any bar exists.
        /// </summary>
        public double ADV => _dailyBars.Volumes.getLength() != 0 ? _dailyBars.Volumes.getMean() : double.NaN;
        public OHLCVStream DailyBars => _dailyBars;

        private double _allocationFraction;
        private double _allocationThresholdPct;
        private int _daysRemaining;

        private RandomAllocationTargeter _targeter;

        private Random _random;

        /// <summary>
        /// Created on first use when no generator was supplied, so the draws below work without
        /// one.
        /// </summary>
        protected Random Rand
        {
            get => _random ?? (_random = new Random());
        }

        public InstrumentAllocator(IInstrument inst, AMAgentManager manager, AMAgentEventsHandler events, RandomAllocationTargeter targeter, Random rand = null)
        {
            _inst = inst;
            _manager = manager;
            _events = events;
            _random = rand;

            // The bar history size is drawn once, at construction, from 15 to 30.
            _dailyBars = new OHLCVStream(Rand.Next(15, 31));

            _startExecTimer = "START_EXECUTION_" + _inst.Symbol;

            _events.OnTimeAndSales += HandleTimeAndSales;
            _events.OnMarketClose += HandleMarketClose;

            _targeter = targeter;
        }

        /// <summary>
        /// Algorithm kind and signed size, held from InitiateAllocation until the start timer
        /// fires.
        /// </summary>
        private (ExecutionAlgoEnum, long) _toExecute;
        private IExecutionAlgorithm _todaysExecution;

        public void InitiateAllocation(ExecutionAlgoEnum algoType, long targetSize, double allocationFraction, double allocationThresholdPct, int daysRemaining)
        {
            // A zero size starts nothing: no subscription and no timer.
            if (targetSize == 0)
                return;

            _allocationFraction = allocationFraction;
            _allocationThresholdPct = allocationThresholdPct;
            _toExecute = (algoType, targetSize);

            // Subscribed here and removed once the start timer fires, so timer events are ignored
            // between allocations.
            _events.OnTimerEvent += HandleTimerEvent;
            _manager.ScheduleTimerEvent(_startExecTimer, Time.MinToMillis(Rand.Next(DelayRange.Item1, DelayRange.Item2)));
            _daysRemaining = daysRemaining;
        }

        private void HandleTimerEvent(object sender, TimerEventArgs e)
        {
            if (e.TimerId.Equals(_startExecTimer))
            {
                // Each kind maps to a rate that rises from 0.01 for Aggressive to 1 for Still.
                // None builds nothing and leaves any earlier algorithm in place. Any kind not
                // listed throws.
                switch (_toExecute.Item1)
                {
                    case ExecutionAlgoEnum.Aggressive:
                        _todaysExecution = new ParticipateAllocationAlgo(_toExecute.Item2, 0.01, Rand, _inst, _manager, _events,
                            _targeter,
                            _allocationThresholdPct, _daysRemaining);
                        break;
                    case ExecutionAlgoEnum.Defensive:
                        _todaysExecution = new ParticipateAllocationAlgo(_toExecute.Item2, 0.025, Rand, _inst, _manager, _events,
                            _targeter,
                            _allocationThresholdPct, _daysRemaining);
                        break;
                    case ExecutionAlgoEnum.Passive:
                        _todaysExecution = new ParticipateAllocationAlgo(_toExecute.Item2, 0.05, Rand, _inst, _manager, _events,
                            _targeter,
                            _allocationThresholdPct, _daysRemaining);
                        break;
                    case ExecutionAlgoEnum.VeryPassive:
                        _todaysExecution = new ParticipateAllocationAlgo(_toExecute.Item2, 0.1, Rand, _inst, _manager, _events,
                            _targeter,
                            _allocationThresholdPct, _daysRemaining);
                        break;
                    case ExecutionAlgoEnum.VeryPassive2:
                        _todaysExecution = new ParticipateAllocationAlgo(_toExecute.Item2, 0.2, Rand, _inst, _manager, _events,
                            _targeter,
                            _allocationThresholdPct, _daysRemaining);
                        break;
                    case ExecutionAlgoEnum.Still:
                        _todaysExecution = new ParticipateAllocationAlgo(_toExecute.Item2, 1, Rand, _inst, _manager, _events,
                            _targeter,
                            _allocationThresholdPct, _daysRemaining);
                        break;
                    case ExecutionAlgoEnum.None:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                // Detached after handling, so later timers with this id are ignored until the next
                // InitiateAllocation.
                _events.OnTimerEvent -= HandleTimerEvent;
            }
        }

        private void HandleTimeAndSales(object sender, TimeAndSalesEventArgs e)
        {
            if (e.Instrument.Equals(_inst))
            {
                // Each trade is added with +1 for a buy and -1 for any other side.
                _dailyBars.AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size,
                    e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
            }
        }

        private void HandleMarketClose(object sender, InstrumentEventArgs e)
        {
            if (e.Instrument.Equals(_inst))
            {
                // The day's algorithm, if one was built, is closed before the bar is closed.
                _todaysExecution?.CloseDay();
                _dailyBars.CloseBar();
            }
        }

        /// <summary>
        /// Replaces the generator for later draws; the bar history size already drawn stays as it
        /// is.
        /// </summary>
        public void SetRandom(Random random)
        {
            _random = random;
        }
    }
}
