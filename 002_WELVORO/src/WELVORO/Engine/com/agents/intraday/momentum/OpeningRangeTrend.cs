/*
 * Runs an intraday momentum agent that records each instrument's price range early in the session
 * and then sets a breakout target in the direction of the last completed bar. At each market open
 * it resets the per-instrument high and low and makes sure an OHLCV stream exists. The first open
 * of the day schedules one named timer. Every trade feeds the stream, and until the timer fires it
 * also widens the running high and low. When the timer fires, FireTargets goes over all streams
 * and sets an IntradayTarget at the range high or low, with bounds sized from the mean bar range.
 * Market close finishes the bar and allows the next day's timer.
 */
using System;
using System.Collections.Generic;
using welvoro.collections.buffers;
using welvoro.collections.containers;
using welvoro.collections.time;
using welvoro.core.com.agent;
using welvoro.core.com.agent.execution;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.agents.intraday.momentum
{
    public class OpeningRangeTrend : IntradayAgent
    {
        /// <summary>
        /// The highs and lows are null until the first trade after a market open. The nullable type
        /// lets FireTargets skip instruments that had no trades in the window.
        /// </summary>
        private Dictionary<IInstrument, double?> _highs = new Dictionary<IInstrument, double?>();
        private Dictionary<IInstrument, double?> _lows = new Dictionary<IInstrument, double?>();
        private Dictionary<IInstrument, OHLCVStream> _ohlcv = new Dictionary<IInstrument, OHLCVStream>();
        private String _openTimerName;
        /// <summary>
        /// These flags are shared by all instruments, so only the first market open of a day
        /// schedules the timer. _timerFiredForDay freezes range tracking until that next schedule.
        /// </summary>
        private bool _setTimerForDay;
        private bool _timerFiredForDay;

        public OpeningRangeTrend(String name) : base(name)
        {
            // The timer name includes the agent name, so HandleTimerEvent can ignore timers
            // belonging to other agents on the same events handler.
            this._openTimerName = "TriggerRange_" + name;
        }

        //----------------------------------------------------------------------
        #region init
        //----------------------------------------------------------------------
        public override bool init()
        {
            base.init();
            
            EventsHandler.OnStart += new EventHandler<ConfigEventArgs>(HandleStart);
            /*Register client state events*/
            EventsHandler.OnMarketOpen += new EventHandler<InstrumentEventArgs>(HandleMarketOpen);
            EventsHandler.OnMarketClose += new EventHandler<InstrumentEventArgs>(HandleMarketClose);
            /*Register state events*/
            EventsHandler.OnTimerEvent += new EventHandler<TimerEventArgs>(HandleTimerEvent);
            EventsHandler.OnTimeAndSales += new EventHandler<TimeAndSalesEventArgs>(HandleTimeAndSales);
                       
            return true;
        }

        #endregion
        #region IntradayAgent
        //----------------------------------------------------------------------
        public void HandleStart(object sender, ConfigEventArgs e)
        {
            // Scales by the square root of trading days per year, expressed as a ratio of
            // milliseconds. For example, with 252 trading days the scaler is about 15.87.
            AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / Time.MillisPerTradingDay);
        }

        private void HandleMarketOpen(object sender, InstrumentEventArgs e)
        {
            // The stream is created once per instrument and kept across days, so its bar history
            // and mean range carry over from session to session.
            if (!_ohlcv.TryGetValue(e.Instrument, out var ohlcv))
            {
                ohlcv = new OHLCVStream(Lookback);
                _ohlcv.Add(e.Instrument, ohlcv);
            }
            
            //reset 
            _highs[e.Instrument] = null;
            _lows[e.Instrument] = null;
            
            //schedule event for today if not set
            if (!_setTimerForDay)
            {
                // Math.Round uses banker's rounding, so a Parameter of 2.5 seconds becomes 2 and
                // gives 2000 ms.
                var timerMilli = Time.SecToMillis(Math.Round(Parameter));
                Manager.ScheduleTimerEvent(_openTimerName, timerMilli);
                _setTimerForDay = true;
                _timerFiredForDay = false;
            }
        }
        
        private void HandleMarketClose(object sender, InstrumentEventArgs e)
        {
            _ohlcv[e.Instrument].CloseBar();
            // Clearing only _setTimerForDay lets the next open schedule a new timer.
            // _timerFiredForDay stays true until then, so trades after the close do not move the
            // range.
            _setTimerForDay = false;
        }

        private void HandleTimeAndSales(object sender, TimeAndSalesEventArgs e)
        {
            // Every trade feeds the stream, including those after the timer. A BUY is signed +1,
            // and any other side is signed -1. Both this line and the high/low lookups below throw
            // if no market open has been seen for the instrument.
            _ohlcv[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size,
                e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
            // Once the timer has fired, the opening range is fixed for the day.
            if (_timerFiredForDay)
            {
                return;
            }
            //update high and lows
            if (!_highs[e.Instrument].HasValue || _highs[e.Instrument] < e.TimeAndSales.Price)
            {
                _highs[e.Instrument] = e.TimeAndSales.Price;
            }

            if (!_lows[e.Instrument].HasValue || _lows[e.Instrument] > e.TimeAndSales.Price)
            {
                _lows[e.Instrument] = e.TimeAndSales.Price;
            }
        }

        private void HandleTimerEvent(object sender, TimerEventArgs e)
        {
            if (e.TimerId.Equals(_openTimerName))
            {
                // The flag is set before FireTargets, so trades arriving later no longer change
                // the range that the targets use.
                _timerFiredForDay = true;
                FireTargets();
            }
        }

        private void FireTargets()
        {
            foreach (var o in _ohlcv)
            {
                // At least one completed bar is needed. A last-bar PriceReturn of exactly zero
                // matches neither branch, so no target is set. In the long case, for example, a
                // high of 101, a mean range of 2 and a StopMultiplier of 1.5 give a stopSize of 3
                // and bounds of 98 and 104.
                if (o.Value.OHLCVs.Length > 0 && o.Value.OHLCVs.LastT.PriceReturn > 0 && _highs[o.Key].HasValue)
                {
                    var stopSize = o.Value.Ranges.getMean() * this.StopMultiplier;
                    var high = _highs[o.Key].Value;
                    var strikeSpy = new IntradayTarget(high, CalcTargetSize(o.Key), true, high - stopSize, high + stopSize);
                    SetTarget(o.Key, strikeSpy);
                }
                else if (o.Value.OHLCVs.Length > 0 && o.Value.OHLCVs.LastT.PriceReturn < 0 && _lows[o.Key].HasValue)
                {
                    // This mirrors the long case. The size is negated, and the bounds are swapped
                    // to low + scaler and low - scaler.
                    var low = _lows[o.Key].Value;
                    var scaler = o.Value.Ranges.getMean() * this.StopMultiplier;
                    var strikeSpy = new IntradayTarget(low, -CalcTargetSize(o.Key), true, low + scaler, low - scaler);
                    SetTarget(o.Key, strikeSpy);
                }
            }
        }

        #endregion IntradayAgent
    }
}
