/*
 * Works one instrument toward an allocation target by trading a share of the observed volume
 * during the day. The constructor subscribes to market events, starts an execution timer and a
 * five-minute allocation check, then sizes the day's volume through CheckAllocation. Order-book
 * updates may send a slice sized from top-of-book depth, while the execution timer sends a slice
 * sized from traded market volume. Each of our fills starts a cooldown that blocks both paths
 * until its timer sets _readyToTrade again.
 */
using welvoro.collections.extensions;
using welvoro.collections.time;
using welvoro.core.com.agent.portfolio;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.execution
{

    public class ParticipateAllocationAlgo : IExecutionAlgorithm
    {
        /// <summary>
        /// Bounds in seconds for Random.Next, whose upper bound is exclusive, so each delay is 60
        /// to 299 seconds before SecToMillis converts it.
        /// </summary>
        private static readonly (int, int) DelayRange = (60, 300);
        private static readonly (int, int) DelayCooldown = (60, 300);

        private string _updateExec;
        private string _cooldownScheduler;
        private double _pRate;
        private long _targetVolume;
        private IInstrument _inst;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _events;
        private Random _random;
        private string _checkAllocation;
        private bool _allocationReached;
        private long _marketVolume;
        private long _ourVolume;
        /// <summary>
        /// Signed net of our fills since the last CheckAllocation: buys add and sells subtract.
        /// </summary>
        private long _directionalVolume;
        private double _allocationThresholdPct;
        private RandomAllocationTargeter _targeter;
        private bool _readyToTrade;
        private bool _execPending;
        private int _daysRemaining;

        /// <summary>
        /// Remaining size for today. For example, a target of -1000 with -300 already sold leaves
        /// 700. The value goes negative once fills overshoot the target.
        /// </summary>
        private long VolumeToGo { get { return Math.Abs(_targetVolume) - Math.Abs(_directionalVolume); } }

        private long NextDelay { get { return ((double)_random.Next(DelayRange.Item1, DelayRange.Item2)).SecToMillis(); } }
        private long NextCooldown { get { return ((double)_random.Next(DelayCooldown.Item1, DelayCooldown.Item2)).SecToMillis(); } }

        public ParticipateAllocationAlgo(long targetVolume, double pRate, Random random, IInstrument inst, AMAgentManager manager, AMAgentEventsHandler events, RandomAllocationTargeter targeter, double allocationThresholdPct, int daysRemaining)
        {

            _targetVolume = targetVolume;
            _pRate = pRate;
            _random = random;
            _inst = inst;
            // The timer ids include the symbol so that HandleTimerEvent can tell this instrument's
            // timers apart.
            _updateExec = "UPDATE_EXEC_" + _inst.Symbol;
            _cooldownScheduler = "COOLDOWN_" + _inst.Symbol;
            _readyToTrade = true;

            _manager = manager;
            _events = events;

            _events.OnTimeAndSales += HandleTimeAndSales;
            _events.OnTradeOccurred += HandleTradeOccurred;
            _events.OnOrderBook += HandleOrderBook;
            _events.OnTimerEvent += HandleTimerEvent;
            _events.OnMarketClose += HandleMarketClose;
            _allocationReached = false;

            _targeter = targeter;

            _allocationThresholdPct = allocationThresholdPct;

            // The first execution pass waits a cooldown-length delay, and _execPending records it
            // so the order-book path does not schedule a second one.
            _manager.ScheduleTimerEvent(_updateExec, NextCooldown);
            _execPending = true;

            _checkAllocation = "check_allocation" + _inst.Symbol;
            _manager.SchedulePeriodicTimerEvent(_checkAllocation, (5.0).MinToMillis());
            // This must be set before CheckAllocation runs, because CheckAllocation divides the
            // target by the days remaining.
            _daysRemaining = daysRemaining;

            CheckAllocation();
        }

        private void HandleTradeOccurred(object sender, TradeEventArgs e)
        {
            if (e.Instrument.Equals(_inst))
            {
                _directionalVolume += (e.Side == SideEnum.BUY ? +1 : -1) * e.Quantity;
                _ourVolume += e.Quantity;
                // Each of our fills pauses trading until the cooldown timer fires.
                _readyToTrade = false;

                _manager.ScheduleTimerEvent(_cooldownScheduler, NextCooldown);


            }
            // Runs for every trade event, including those on other instruments.
            _manager.ProcessLogForInstrument(e.Timestamp, e.Instrument);
        }

        private void HandleTimeAndSales(object sender, TimeAndSalesEventArgs e)
        {
            if (e.Instrument.Equals(_inst))
            {
                _marketVolume += e.TimeAndSales.Size;
            }
        }

        private void HandleOrderBook(object sender, OrderBookEventArgs e)
        {
            // Acts only for this instrument, when the book has both sides, when we have no working
            // market order on it, and when no cooldown is in progress.
            if (e.Instrument.Equals(_inst) && e.OrderBook.HasBothSides() && !_manager.GetActiveMarketOrders().Any(m => m.Value.Inst.Equals(_inst)) && _readyToTrade)
            {
                if (VolumeToGo == 0)
                {
                    return;
                }

                // For a buy target, a midprice above the targeter's price cap resets the target to
                // the current position, clears the cap and recomputes today's volume.
                if (_targeter.TargetPrice[_inst] != null && _targetVolume > 0)
                {
                    if (e.OrderBook.Midprice > _targeter.TargetPrice[_inst])
                    {
                        _targeter.SetTargetPosToCurrent(_inst);
                        _targeter.Target[_inst] = _manager.GetPosition(_inst).PositionSize;

                        _targeter.TargetPrice[_inst] = null;
                        CheckAllocation();

                    }

                }

                // The same check for a sell target: a midprice below the price floor ends the move
                // in the same way.
                if (_targeter.TargetPrice[_inst] != null && _targetVolume < 0)
                {
                    if (e.OrderBook.Midprice < _targeter.TargetPrice[_inst])
                    {
                        _targeter.SetTargetPosToCurrent(_inst);
                        _targeter.Target[_inst] = _manager.GetPosition(_inst).PositionSize;
                        _targeter.TargetPrice[_inst] = null;
                        CheckAllocation();

                    }
                }


                if (_allocationReached)
                {
                    return;
                }

                // Makes sure a timed execution is pending, without pushing back one already
                // scheduled. HasTimerEvent stays true after a timer has fired, so the pending pass
                // is tracked here.
                if (!_execPending)
                {
                    _execPending = true;
                    _manager.ScheduleTimerEvent(_updateExec, NextDelay);
                }
                long order = 0;

                // After an overshoot this path sends nothing, and the timer path unwinds the
                // excess.
                if (VolumeToGo < 0)
                {
                    order = 0;
                } else
                {
                    // The slice is pRate times the best bid size when buying, or times the best
                    // ask size when selling. For example, pRate 0.1 and a bid of 2000 gives 200.
                    long availableVolume = (long)Math.Round(_targetVolume > 0 ? _pRate * e.OrderBook.BestBid.Size : _pRate * e.OrderBook.BestAsk.Size);

                    // An order is sent here only when the remaining volume is larger than the
                    // slice. Otherwise order stays 0 and nothing is sent.
                    if (VolumeToGo > availableVolume)
                    {
                        order = Math.Sign(_targetVolume) * availableVolume;
                    }
                }


                if (order == 0)
                {
                    return;
                }
                _manager.PlaceMarketOrder(_inst, order, MarketOrderMethod.BestBid, 0, "");
            }
        }

        private void HandleTimerEvent(object sender, TimerEventArgs e)
        {

            if (e.TimerId.Equals(_updateExec))
            {
                // Cleared first so that a later order-book update can schedule the next pass.
                _execPending = false;

                // During a cooldown, this makes sure a cooldown timer exists so trading can
                // resume, then skips the pass.
                if (!_readyToTrade)
                {
                    if (!_manager.HasTimerEvent(_cooldownScheduler))
                    {
                        _manager.ScheduleTimerEvent(_cooldownScheduler, NextCooldown);
                    }
                    return;
                }

                // Working market orders for this instrument are cancelled before a new slice is
                // sized.
                _manager.GetActiveMarketOrders().Where(m => m.Value.Inst.Equals(_inst)).ForEach(m =>
                {
                    _manager.CancelMarketOrder(m.Key);
                });

                if (VolumeToGo == 0)
                {
                    return;
                }

                long order = 0;

                if (VolumeToGo < 0)
                {
                    // A negative VolumeToGo trades the overshoot back: a buy target overfilled by
                    // 200 gives -200, which is a sell.
                    order = Math.Sign(_targetVolume) * VolumeToGo;
                }
                else
                {
                    // Participation sizing takes pRate of the market volume that is not ours, less
                    // what we have already traded. For example, 0.1 × (10000 − 500) − 500 = 450,
                    // which is then capped by VolumeToGo and floored at 0.
                    long myTargetRate = (long)Math.Round(_pRate * (_marketVolume - _ourVolume) - _ourVolume);

                    order = Math.Sign(_targetVolume) * Math.Min(VolumeToGo, Math.Max(0, myTargetRate));
                }


                if (order == 0)
                {
                    // With nothing to send, a cooldown timer is started, and its firing sets
                    // _readyToTrade.
                    _manager.ScheduleTimerEvent(_cooldownScheduler, NextCooldown);
                    return;
                }

                _manager.PlaceMarketOrder(_inst, order, MarketOrderMethod.BestOffer, 10, "");
            } else if (e.TimerId.Equals(_cooldownScheduler))
            {
                _readyToTrade = true;
            } else if (e.TimerId.Equals(_checkAllocation))
            {
                CheckAllocation();
            }


        }

        /// <summary>
        /// Recomputes today's signed target volume as the targeter's goal minus the current
        /// position, split over the remaining days with integer division. For example, 1000 over 3
        /// days gives 333, and fewer than one day takes the whole amount. Nothing happens while the
        /// book is one-sided. Resetting _directionalVolume makes VolumeToGo count from now, and
        /// fewer than 100 remaining marks the allocation as reached.
        /// </summary>
        public void CheckAllocation()
        {
            if (!_manager.GetOrderBookForInstrument(_inst).HasBothSides())
            {
                return;
            }

            _targeter.UpdateTargetForInstrument(_inst);
            var target = _targeter.Target[_inst] - _manager.GetPosition(_inst).PositionSize;

            if (_daysRemaining < 1)
            {
                _targetVolume = target;
            } else
            {
                _targetVolume = target / _daysRemaining;
            }
           
            _allocationReached = false;

            _directionalVolume = 0;

            if (Math.Abs(VolumeToGo) < 100)
            {
                _allocationReached = true;
            }

        }

        public void HandleMarketClose(object sender, InstrumentEventArgs e)
        {

            CloseDay();
        }

        public void CloseDay()
        {
            _events.OnTimeAndSales -= HandleTimeAndSales;
            _events.OnTradeOccurred -= HandleTradeOccurred;
            _events.OnOrderBook -= HandleOrderBook;
            _events.OnTimerEvent -= HandleTimerEvent;

            _manager.CancelTimerEvent(_updateExec);
        }
    }
}
