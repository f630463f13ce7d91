/*
 * Keeps daily OHLCV bars of one instrument's trades and, after a random start delay, hands the
 * day's target to an AdaptiveExecAlgo that works it until the next close. InitiateExecution stores
 * the size and schedules the start timer. When the timer fires, the running algorithm is closed
 * and the new one is built with a fixed rate of 0.01, whatever kind was requested. Market close
 * for the instrument closes the algorithm's day and the running bar.
 */
using welvoro.collections.buffers;
using welvoro.collections.time;
using welvoro.core.com.agent.tools;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.agent.execution;
using System;

namespace welvoro.core.com.agent.execution
{
    public class InstrumentTargetExecutor : IInstrumentExecutor
    {
        /// <summary>
        /// Start delay bounds in minutes; the upper bound is excluded, giving 30 to 89 minutes.
        /// </summary>
        public (int, int) DelayRange { get; set; } = (30, 90);

        private String _startExecTimer;

        private IInstrument _inst;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _events;

        private double _currentValuation = double.NaN;
        private OHLCVStream _dailyBars;

        public double ADV => _dailyBars.Volumes.getLength() != 0 ? _dailyBars.Volumes.getMean() : double.NaN;
        public OHLCVStream DailyBars => _dailyBars;

        private Random _random;
        private MarketStateUtil _marketStateUtil;

        /// <summary>
        /// There is no lazy fallback, so a null rand makes the constructor's first draw throw.
        /// </summary>
        protected Random Rand
        {
            get => _random;
        }

        public InstrumentTargetExecutor(IInstrument inst, AMAgentManager manager, AMAgentEventsHandler events, Random rand, MarketStateUtil marketStateUtil)
        {
            _inst = inst;
            _manager = manager;
            _events = events;
            _random = rand;

            // History size is drawn once from 15 to 30.
            _dailyBars = new OHLCVStream(Rand.Next(15, 31));

            _startExecTimer = "START_EXECUTION_" + _inst.Symbol;

            _marketStateUtil = marketStateUtil;

            _events.OnTimeAndSales += HandleTimeAndSales;
            _events.OnMarketClose += HandleMarketClose;
        }

        private (ExecutionAlgoEnum, long) _toExecute;
        private IExecutionAlgorithm _todaysExecution;

        public void InitiateExecution(ExecutionAlgoEnum algoType, long targetSize, double valuation)
        {
            // A zero size schedules nothing and leaves any running algorithm untouched.
            if (targetSize == 0)
                return;

            _currentValuation = valuation;
            _toExecute = (algoType, targetSize);

            _events.OnTimerEvent += HandleTimerEvent;
            _manager.ScheduleTimerEvent(_startExecTimer, Time.MinToMillis(Rand.Next(DelayRange.Item1, DelayRange.Item2)));
        }

        public void InitiateAllocation(ExecutionAlgoEnum algoType, long targetSize, int daysRemaining)
        {
            throw new NotImplementedException();
        }

        private void HandleTimerEvent(object sender, TimerEventArgs e)
        {
            if (e.TimerId.Equals(_startExecTimer))
            {
                // The old algorithm is closed only here, when its replacement starts, so it keeps
                // trading through the delay.
                _todaysExecution?.CloseDay();
                // The timer's timestamp is the start from which the new algorithm measures the
                // time left to the next close.
                _todaysExecution = new AdaptiveExecAlgo(_toExecute.Item2, 0.01, Rand, _inst, _manager, _events, _marketStateUtil, e.Timestamp);
               
                // Detached after one firing, so only the next InitiateExecution starts another
                // execution.
                _events.OnTimerEvent -= HandleTimerEvent;
            }
        }

        private void HandleTimeAndSales(object sender, TimeAndSalesEventArgs e)
        {
            if (e.Instrument.Equals(_inst))
            {
                _dailyBars.AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size,
                    e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
            }
        }

        private void HandleMarketClose(object sender, InstrumentEventArgs e)
        {
            if (e.Instrument.Equals(_inst))
            {
                // Closes the day's algorithm, if any, before finishing the current bar.
                _todaysExecution?.CloseDay();
                _dailyBars.CloseBar();
            }
        }

        public void SetRandom(Random random)
        {
            _random = random;
        }
    }
}
