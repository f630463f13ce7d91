/*
 * Works a signed volume target for one instrument in timed periods until the next market close. An
 * order-book update opens a period only when the algorithm is ready, both book sides are present
 * and no market order is active on the instrument. Opening a period re-derives a per-millisecond
 * rate from the volume still wanted and the time left to close, schedules the update timer and
 * places a volume-target market order for the period's share. When the timer fires, open market
 * orders on the instrument are cancelled, the period's shortfall or the overall overshoot goes out
 * as a limit order, and readiness returns for the next book update. Signed fills on the instrument
 * drive both the remaining volume and the period's progress.
 */
using welvoro.collections.extensions;
using welvoro.collections.time;
using welvoro.core.com.agent.tools;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using System;
using System.Linq;

namespace welvoro.core.com.agent.execution
{
    public class AdaptiveExecAlgo : IExecutionAlgorithm
    {
        /// <summary>
        /// Period length bounds in seconds; Random.Next excludes the upper bound, so each period
        /// lasts 15 to 59 seconds.
        /// </summary>
        private static readonly (int, int) DelayRange = (15, 60);
        private static readonly (int, int) DelayCooldown = (60, 300);

        /// <summary>
        /// The timer id carries the symbol, so timer events meant for other instruments on the same
        /// event handler are ignored.
        /// </summary>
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
        /// <summary>
        /// Signed sum of this instrument's fills, with buys positive and sells negative, so it
        /// moves toward a negative target as sells fill.
        /// </summary>
        private long _directionalVolume;
        /// <summary>
        /// Signed fills since the current period opened; reset when a period opens and subtracted
        /// from the period share when the timer fires.
        /// </summary>
        private long _directionalVolumeInPeriod;
        /// <summary>
        /// Cleared when a period opens and set again only by the update timer, so only one period
        /// is open at a time.
        /// </summary>
        private bool _readyToTrade;

        /// <summary>
        /// Size still to trade; it turns negative once fills exceed the target in magnitude.
        /// Example: a target of +1,000 with net fills of +1,200 gives -200.
        /// </summary>
        private long VolumeToGo => Math.Abs(_targetVolume) - Math.Abs(_directionalVolume);

        private long NextDelay => Time.SecToMillis(_random.Next(DelayRange.Item1, DelayRange.Item2));
        private long NextCooldown => Time.SecToMillis(_random.Next(DelayCooldown.Item1, DelayCooldown.Item2));

        private MarketStateUtil _marketStateUtil;
        private double _ordersPerMilliTarget;
        private long _targetInPeriod;

        public AdaptiveExecAlgo(long targetVolume, double pRate, Random random, IInstrument inst, AMAgentManager manager, AMAgentEventsHandler events, MarketStateUtil marketStateUtil, long startTimestamp)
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
            _marketStateUtil = marketStateUtil;

            var deltaT = _marketStateUtil.GetNextClose(inst, startTimestamp) - startTimestamp;
            // The starting rate spreads the whole target over the milliseconds left until close,
            // with timestamps converted from nanoseconds. Example: 10,000 over 1,000,000 ms gives
            // 0.01 per ms.
            _ordersPerMilliTarget = (double)_targetVolume / (double)Time.NanoToMillisec(deltaT);
        }

        private void HandleTradeOccurred(object sender, TradeEventArgs e)
        {
            if (e.Instrument.Equals(_inst))
            {
                _directionalVolume += (e.Side == SideEnum.BUY ? 1 : -1) * e.Quantity;
                _directionalVolumeInPeriod += (e.Side == SideEnum.BUY ? 1 : -1) * e.Quantity;
                _ourVolume += e.Quantity;
            }
            // Called for trades on any instrument, not only this one.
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
            // The active-order check keeps a new period from opening while an earlier market order
            // on this instrument is still live.
            if (e.Instrument.Equals(_inst) && e.OrderBook.HasBothSides() && !_manager.GetActiveMarketOrders().Any(m => m.Value.Inst.Equals(_inst)) && _readyToTrade)
            {
                // Cleared before the early returns. On the zero-remaining path CloseDay detaches
                // every handler; otherwise the timer scheduled below is what sets it back.
                _readyToTrade = false;

                if (VolumeToGo == 0)
                {
                    CloseDay();
                    return;
                }

                var deltaT = _marketStateUtil.GetNextClose(_inst, e.Timestamp) - e.Timestamp;
                // The rate is rebased on the signed volume still wanted, so it shrinks as fills
                // build up and changes sign if fills pass the target.
                _ordersPerMilliTarget = (double)(_targetVolume - _directionalVolume) / (double)Time.NanoToMillisec(deltaT);

                var nextDelay = NextDelay;

                // The period share is rate times period length; when its magnitude is 1 or less,
                // one unit in the target's direction is used instead. Example: 0.01 per ms over
                // 30,000 ms gives 300, while 0.00002 per ms gives 0.6, so ±1.
                _targetInPeriod = Math.Abs((long) (_ordersPerMilliTarget * nextDelay)) > 1 ? (long)(_ordersPerMilliTarget * nextDelay) : (long)Math.Sign(_targetVolume);
                // Scheduled before any size check, so readiness is restored even when no order
                // goes out.
                _manager.ScheduleTimerEvent(_updateExec, nextDelay);

                _directionalVolumeInPeriod = 0;

                long size = 0L;
                // When fills already exceed the target, no period order is sent here; the timer
                // handler unwinds the excess.
                if (VolumeToGo < 0)
                {
                    size = 0L;
                }
                else
                {
                    size = _targetInPeriod;
                }

                if (size == 0L)
                    return;
                _manager.PlaceMarketOrder(_inst, size, MarketOrderMethod.VolumeTarget, 0);
            }
        }

        private void HandleTimerEvent(object sender, TimerEventArgs e)
        {
            if (e.TimerId.Equals(_updateExec))
            {
                _readyToTrade = true;

                // Any period order still working on this instrument is cancelled before the timer
                // places its own.
                _manager.GetActiveMarketOrders().Where(m => m.Value.Inst.Equals(_inst)).ForEach(m => _manager.CancelMarketOrder(m.Key));

                // With nothing left, no order goes out; the next eligible book update calls
                // CloseDay.
                if (VolumeToGo == 0)
                {
                    return;
                }

                long size;

                if (VolumeToGo < 0)
                {
                    // An overshoot is unwound against the target's direction. Example: target
                    // +1,000 with fills +1,200 gives -200, a sale of 200; target -1,000 with fills
                    // -1,200 gives +200.
                    size = Math.Sign(_targetVolume) * VolumeToGo;
                }
                else
                {
                    // Sends what the period fell short of its share; if fills passed the share,
                    // the result is negative and trades back the difference.
                    size = _targetInPeriod - _directionalVolumeInPeriod;
                }

                if (size == 0L)
                    return;

                _manager.PlaceMarketOrder(_inst, size, MarketOrderMethod.Limit, 10);
            }
        }

        /// <summary>
        /// Detaches all four handlers and the update timer, so no later event reaches this
        /// instance.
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
