/*
 * Keeps daily OHLCV bars of one instrument's trades and starts a participation execution for it
 * after a random delay. InitiateExecution records the valuation, the kind and the size, schedules
 * a start timer and closes the running algorithm at once. When the timer fires, the kind picks a
 * rate and a ParticipateExecAlgo is built with the recorded valuation, then the timer handler
 * detaches. Each market close for the instrument closes the current algorithm's day and the
 * running bar.
 */
using welvoro.collections.buffers;
using welvoro.collections.time;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.agent.execution;
using System;

namespace welvoro.core.com.agent.execution
{
    public class InstrumentExecutor : IInstrumentExecutor
    {
        /// <summary>
        /// Start delay bounds in minutes, 1 to 299, because the upper bound is excluded.
        /// </summary>
        public (int, int) DelayRange { get; set; } = (1, 300);

        private String _startExecTimer;

        private IInstrument _inst;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _events;

        private double _currentValuation = double.NaN;
        private OHLCVStream _dailyBars;

        /// <summary>
        /// Mean daily-bar volume, or NaN until a bar exists.
        /// </summary>
        public double ADV => _dailyBars.Volumes.getLength() != 0 ? _dailyBars.Volumes.getMean() : double.NaN;
        public OHLCVStream DailyBars => _dailyBars;

        private Random _random;

        protected Random Rand
        {
            get => _random ?? (_random = new Random());
        }

        public InstrumentExecutor(IInstrument inst, AMAgentManager manager, AMAgentEventsHandler events, Random rand = null)
        {
            _inst = inst;
            _manager = manager;
            _events = events;
            _random = rand;

            // History size is drawn once from 15 to 30, using the lazily created generator when
            // none was passed.
            _dailyBars = new OHLCVStream(Rand.Next(15, 31));

            _startExecTimer = "START_EXECUTION_" + _inst.Symbol;

            _events.OnTimeAndSales += HandleTimeAndSales;
            _events.OnMarketClose += HandleMarketClose;
        }

        private (ExecutionAlgoEnum, long) _toExecute;
        private IExecutionAlgorithm _todaysExecution;

        public void InitiateExecution(ExecutionAlgoEnum algoType, long targetSize, double valuation)
        {
            // A zero size leaves the current algorithm running and schedules nothing.
            if (targetSize == 0)
                return;

            _currentValuation = valuation;
            _toExecute = (algoType, targetSize);

            _events.OnTimerEvent += HandleTimerEvent;
            _manager.ScheduleTimerEvent(_startExecTimer, Time.MinToMillis(Rand.Next(DelayRange.Item1, DelayRange.Item2)));
            // The previous algorithm is closed right away, so nothing trades on this instrument
            // between this call and the start timer.
            _todaysExecution?.CloseDay();
        }

        public void InitiateAllocation(ExecutionAlgoEnum algoType, long targetSize, int daysRemaining)
        {
            throw new NotImplementedException();
        }

        private void HandleTimerEvent(object sender, TimerEventArgs e)
        {
            if (e.TimerId.Equals(_startExecTimer))
            {
                // There is no case for VeryPassive2 here, so that kind reaches the default branch
                // and throws.
                switch (_toExecute.Item1)
                {
                    case ExecutionAlgoEnum.Aggressive:
                        // The valuation recorded in InitiateExecution is handed to the algorithm.
                        _todaysExecution = new ParticipateExecAlgo(_toExecute.Item2, 0.01, Rand, _inst, _manager, _events, _currentValuation);
                        break;
                    case ExecutionAlgoEnum.Defensive:
                        _todaysExecution = new ParticipateExecAlgo(_toExecute.Item2, 0.025, Rand, _inst, _manager, _events, _currentValuation);
                        break;
                    case ExecutionAlgoEnum.Passive:
                        _todaysExecution = new ParticipateExecAlgo(_toExecute.Item2, 0.05, Rand, _inst, _manager, _events, _currentValuation);
                        break;
                    case ExecutionAlgoEnum.VeryPassive:
                        _todaysExecution = new ParticipateExecAlgo(_toExecute.Item2, 0.1, Rand, _inst, _manager, _events, _currentValuation);
                        break; 
                    case ExecutionAlgoEnum.Still:
                        _todaysExecution = new ParticipateExecAlgo(_toExecute.Item2, 1, Rand, _inst, _manager, _events, _currentValuation);
                        break;
                    case ExecutionAlgoEnum.None:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                // Detached after one firing, so repeated timers with this id do nothing until the
                // next InitiateExecution.
                _events.OnTimerEvent -= HandleTimerEvent;
            }
        }

        private void HandleTimeAndSales(object sender, TimeAndSalesEventArgs e)
        {
            if (e.Instrument.Equals(_inst))
            {
                // Buys are added with +1 and every other side with -1.
                _dailyBars.AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size,
                    e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
            }
        }

        private void HandleMarketClose(object sender, InstrumentEventArgs e)
        {
            if (e.Instrument.Equals(_inst))
            {
                // Closes the day's algorithm, if any, then finishes the current bar.
                _todaysExecution?.CloseDay();
                _dailyBars.CloseBar();
            }
        }

        /// <summary>
        /// Affects only later draws; the bar history size is already fixed.
        /// </summary>
        public void SetRandom(Random random)
        {
            _random = random;
        }
    }
}
