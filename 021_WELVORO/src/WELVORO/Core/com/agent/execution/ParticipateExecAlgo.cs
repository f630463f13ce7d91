/*
 * Trades one instrument toward a fixed signed volume by following traded market volume, and stops
 * for good once that volume is done or the midprice reaches the valuation. The constructor
 * subscribes to market events and schedules the first execution pass. Order-book updates may send
 * best-bid slices, and the execution timer cancels working orders and sends best-offer slices.
 * When the timer path computes a zero order it starts a cooldown, and CloseDay detaches every
 * handler and cancels the execution timer.
 */
using welvoro.collections.extensions;
using welvoro.collections.time;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.execution
{

    public class ParticipateExecAlgo : IExecutionAlgorithm
    {
        /// <summary>
        /// Execution passes come 15 to 59 seconds apart, since Random.Next leaves out its upper
        /// bound.
        /// </summary>
        private static readonly (int, int) DelayRange = (15, 60);
        private static readonly (int, int) DelayCooldown = (60, 300);

        private string _updateExec;
        private string _cooldownScheduler;
        private double _pRate;
        private long _targetVolume;
        private IInstrument _inst;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _events;
        private Random _random;
        private long _marketVolume;
        private long _ourVolume;
        private long _directionalVolume;
        /// <summary>
        /// Price limit: buying stops at or above it, and selling stops at or below it.
        /// </summary>
        double _valuation;
        private bool _readyToTrade;
        private bool _execPending;

        /// <summary>
        /// Remaining size, which is negative after fills overshoot the target.
        /// </summary>
        private long VolumeToGo { get { return Math.Abs(_targetVolume) - Math.Abs(_directionalVolume); } }
        private long NextDelay { get { return ((double)_random.Next(DelayRange.Item1, DelayRange.Item2)).SecToMillis(); } }
        private long NextCooldown { get { return ((double)_random.Next(DelayCooldown.Item1, DelayCooldown.Item2)).SecToMillis(); } }

        public ParticipateExecAlgo(long targetVolume, double pRate, Random random, IInstrument inst, AMAgentManager manager, AMAgentEventsHandler events, double valuation)
        {

            _targetVolume = targetVolume;
            _pRate = pRate;
            _random = random;
            _inst = inst;
            _updateExec = "UPDATE_EXEC_" + _inst.Symbol;
            _cooldownScheduler = "COOLDOWN_" + _inst.Symbol;
            _readyToTrade = true;

            _manager = manager;
            _events = events;

            _events.OnTimeAndSales += HandleTimeAndSales;
            _events.OnTradeOccurred += HandleTradeOccurred;
            _events.OnOrderBook += HandleOrderBook;
            _events.OnTimerEvent += HandleTimerEvent;


            _valuation = valuation;
            // The first pass waits a cooldown-length delay, and _execPending keeps the order-book
            // path from scheduling a second one.
            _manager.ScheduleTimerEvent(_updateExec, NextCooldown);
            _execPending = true;

        }

        private void HandleTradeOccurred(object sender, TradeEventArgs e)
        {
            if (e.Instrument.Equals(_inst))
            {
                _directionalVolume += (e.Side == SideEnum.BUY ? +1 : -1) * e.Quantity;
                // Fills here do not start a cooldown, so _readyToTrade changes only when the
                // cooldown timer fires.
                _ourVolume += e.Quantity;
            }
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
            // market order on it, and when trading is not paused.
            if (e.Instrument.Equals(_inst) && e.OrderBook.HasBothSides() && !_manager.GetActiveMarketOrders().Any(m => m.Value.Inst.Equals(_inst)) && _readyToTrade)
            {
                // Once the target volume is met, the algorithm unsubscribes and stays idle.
                if (VolumeToGo == 0)
                {
                    CloseDay();
                    return;
                }

                // Scheduled before the valuation check, but CloseDay cancels this timer if the
                // check passes. One already pending is not pushed back.
                if (!_execPending)
                {
                    _execPending = true;
                    _manager.ScheduleTimerEvent(_updateExec, NextDelay);
                }

                // For a buy, a midprice of 101 against a valuation of 100 ends trading. A sell
                // ends once the midprice falls to or below the valuation.
                if ((_targetVolume > 0 && e.OrderBook.Midprice >= _valuation) || (_targetVolume < 0 && e.OrderBook.Midprice <= _valuation))
                {
                    CloseDay();
                    return;
                }
                long order = 0;

                // Any overshoot is left to the timer path.
                if (VolumeToGo < 0)
                {
                    order = 0;
                }
                else
                {
                    // Takes pRate of the market volume that is not ours, minus ours. For example,
                    // 0.2 × (5000 − 1000) − 1000 = −200, which is floored to 0, so no order is
                    // sent.
                    long myTargetRate = (long)Math.Round(_pRate * (_marketVolume - _ourVolume) - _ourVolume);

                    order = Math.Sign(_targetVolume) * Math.Min(VolumeToGo, Math.Max(0, myTargetRate));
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
                _execPending = false;
                // While paused, this makes sure a cooldown timer exists and skips the pass.
                if(!_readyToTrade)
                {
                    if (!_manager.HasTimerEvent(_cooldownScheduler))
                    {
                        _manager.ScheduleTimerEvent(_cooldownScheduler, NextCooldown);
                    }
                    return;
                }

                _manager.GetActiveMarketOrders().Where(m => m.Value.Inst.Equals(_inst)).ForEach(m => _manager.CancelMarketOrder(m.Key));

                if (VolumeToGo == 0)
                {
                    return;
                }

                long order = 0;

                if (VolumeToGo < 0)
                {
                    // Sends the overshoot back the other way: a sell target overfilled by 50 gives
                    // +50, which is a buy.
                    order = Math.Sign(_targetVolume) * VolumeToGo;
                }
                else
                {
                    long myTargetRate = (long)Math.Round(_pRate * (_marketVolume - _ourVolume) - _ourVolume);

                    order = Math.Sign(_targetVolume) * Math.Min(VolumeToGo, Math.Max(0, myTargetRate));
                }



                if (order == 0)
                {
                    // A cooldown timer is started, and its firing sets _readyToTrade.
                    _manager.ScheduleTimerEvent(_cooldownScheduler, NextCooldown);
                    return;
                }

                _manager.PlaceMarketOrder(_inst, order, MarketOrderMethod.BestOffer, 10, "");
            }
            else if (e.TimerId.Equals(_cooldownScheduler))
            {
                _readyToTrade = true;
            }
            
           
        }

        /// <summary>
        /// HandleOrderBook also calls this to stop once the volume is done or the price is past the
        /// valuation. With all four handlers detached, no further event reaches this instance.
        /// </summary>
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
