/*
 * Runs a long/short agent on RandomValuator forecasts. After the warm-up days, once every awaited
 * instrument has a two-sided book, it updates each valuation. From flat it may enter; otherwise it
 * closes on horizon expiry or continues an execution that agrees with the valuation. It then
 * starts a one-minute periodic check that tries entries for instruments not yet traded today.
 * Market open clears _tradedToday, and each action sets it, so the timer enters an instrument at
 * most once per day.
 */
using welvoro.collections.time;
using welvoro.collections.utils;
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.portfolio;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.execution;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using System;
using System.Collections.Generic;

namespace welvoro.core.com.agent.valuation
{
    public class RandomLongShortPortfolio : RandomPortfolio
    {
        private int _daysToWait;
        private int _daysWaited;

        /// <summary>
        /// The same id is used to schedule, match and cancel the periodic check.
        /// </summary>
        private string _triggerCheckTimer = "CheckForTrigger";

        /// <summary>
        /// True once an instrument has acted today, which blocks timer entries until the next
        /// market open.
        /// </summary>
        protected Dictionary<IInstrument, bool> _tradedToday = new Dictionary<IInstrument, bool>();
        public RandomLongShortPortfolio(AMAgentManager manager, AMAgentEventsHandler events,
           (int, int) forecastRange, (int, int) executionRange, (double, double) sizeRange, ExecutionAlgoEnum[] algoDistribution, double entryThreshold, double defaultVol, int daysToWait) :
           base(manager, events, forecastRange, executionRange, sizeRange, algoDistribution, entryThreshold, defaultVol)
        {
            _daysToWait = daysToWait;
        }

        protected override void CheckValuation(IInstrument inst, double price)
        {
            (RandomValuator valuator, PositionExecutor executor, InstrumentExecutor iExec) = GetHandlers(inst);
            ExecutionModeEnum mode = executor.CheckPosition();
            
            

            // Rest mode carries the pending execution forward with no valuation and counts as
            // today's trade.
            if (mode == ExecutionModeEnum.Rest)
            {
                executor.ExecuteNextDay(double.NaN, true);
                _tradedToday[inst] = true;
                return;
            }
            (int horizon, double newValuation, double pctDiff, double valScaled) = valuator.DailyValuationUpdate(price);

            if (mode == ExecutionModeEnum.Flat)
            {
                if (CheckForEntryTrigger(inst, price, true))
                {
                    _tradedToday[inst] = true;
                }
            }
            else if (horizon <= 0)
            {
                executor.ClosePosition(ExecutionPeriod);
                _tradedToday[inst] = true;
            }else if(mode == ExecutionModeEnum.Executing && _manager.GetPosition(inst).PositionSize*valScaled>0)
            {
                executor.ExecuteNextDay(valuator.LastValuation, true);
                _tradedToday[inst] = true;
            }
        }
        /// <summary>
        /// Enters only from flat, and compares the range-scaled gap with the threshold. Size is
        /// NextAllocationDollars over AnnualizedScaler times volatility, so doubling volatility
        /// halves the size.
        /// </summary>
        protected bool CheckForEntryTrigger(IInstrument inst,double price, bool occurredOnOpen)
        {
            (RandomValuator valuator, PositionExecutor executor, InstrumentExecutor iExec) = GetHandlers(inst);
            if(executor.CheckPosition()!=ExecutionModeEnum.Flat)
            {
                return false;
            }
            (double dollarPctDiff, double pctDiff) = valuator.CalcPctDiffs(price);
            if (Math.Abs(pctDiff) >= _entryThreshold)
            {
                long posDelta = Math.Sign(pctDiff) * (long)Math.Round(NextAllocationDollars/(AnnualizedScaler* valuator.LastVolatility));
                executor.InitiatePosition(posDelta, ExecutionPeriod, valuator.LastValuation,occurredOnOpen);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Not rescheduled here: the timer repeats every minute until market close cancels it.
        /// </summary>
        private void HandleTimerEvent(object sender, TimerEventArgs e)
        {
            if (e.TimerId.Equals(_triggerCheckTimer))
            {
               
                foreach (KeyValuePair<IInstrument, AMOrderBook> next in _books)
                {
                    if (!_tradedToday[next.Key])
                    {
                        if (CheckForEntryTrigger(next.Key, next.Value.Midprice, false))
                        {
                            _tradedToday[next.Key] = true;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// The base handler runs first, then the instrument's flag is cleared for the new day.
        /// </summary>
        protected override void HandleMarketOpen(object sender, InstrumentEventArgs e)
        {
            base.HandleMarketOpen(sender, e);
            _tradedToday[e.Instrument] = false;
        }

        protected override void HandleMarketClose(object sender, InstrumentEventArgs e)
        {
            base.HandleMarketClose(sender, e);
            _manager.CancelTimerEvent(_triggerCheckTimer);
            _events.OnTimerEvent -= HandleTimerEvent;
        }

        /// <summary>
        /// Stores every two-sided book. While StartDay is set, the instrument is removed from the
        /// waiting set. When none remain, StartDay is cleared and the handler either counts a
        /// warm-up day or values all stored books and starts the periodic check.
        /// </summary>
        protected override void HandleOrderBook(object sender, OrderBookEventArgs e)
        {
            if (!e.OrderBook.HasBothSides())
            {
                return;
            }
            _books[e.Instrument] = e.OrderBook;
            if (StartDay)
            {


                bool updated;
                if (_waitingForBooks.TryGetValue(e.Instrument, out updated))
                {
                    _waitingForBooks.Remove(e.Instrument);
                }

                if (_waitingForBooks.Count == 0)
                {
                    StartDay = false;
                    if (_daysWaited < _daysToWait)
                    {
                        _daysWaited++;
                        return;
                    }

                    foreach (KeyValuePair<IInstrument, AMOrderBook> next in _books)
                    {
                        CheckValuation(next.Key, next.Value.Midprice);
                    }
                    // Both the timer and the subscription are undone at market close, so the
                    // handler stays attached only between a started day and its close.
                    _manager.SchedulePeriodicTimerEvent(_triggerCheckTimer, Time.MinToMillis(1));
                    _events.OnTimerEvent += HandleTimerEvent;
                }
            }
        }

    }
}
