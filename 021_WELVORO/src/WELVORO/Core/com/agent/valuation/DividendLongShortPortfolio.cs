/*
 * Runs a long/short agent that values each instrument from an external dividend series and trades
 * when the valuation moves far enough from the mid price. At market open, the first instrument
 * sets StartDay only if the external market has data for the current day number. Once every
 * awaited instrument has a two-sided book and the warm-up days are used up, the agent values each
 * stored book, logs its parameters and starts a trigger check at a random time. Each instrument
 * has one lazily built valuator, position executor and instrument executor, and the valuation,
 * trigger and close paths all share them. Market close cancels the timer, sets every target to the
 * current position and advances the day number once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.valuation;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.collections.utils;
using welvoro.model.api.com.agent.execution;
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.portfolio;
using welvoro.collections.time;
using welvoro.model.api.com.events;
using welvoro.logging.com.basic;
using welvoro.engine.com.agents.helpers;

namespace welvoro.core.com.agent.valuation
{
    public class DividendLongShortPortfolio:RandomPortfolio
    {
        /// <summary>
        /// Timer id used by ScheduleTimerEvent, CancelTimerEvent and the match in HandleTimerEvent,
        /// so all three must use the same string.
        /// </summary>
        private string _triggerCheckTimer = "CheckForTrigger";

        /// <summary>
        /// Number of warm-up days to skip before any valuation; HandleOrderBook counts them up in
        /// _daysWaited.
        /// </summary>
        private int _daysToWait;
        private int _daysWaited;
        /// <summary>
        /// Index into the external market's daily data. Only the first instrument's close advances
        /// it, so every instrument reads the same day.
        /// </summary>
        private int _dayNumber;
        private IExternalMarketRPCClient _externalMarket;
        /// <summary>
        /// GetHandlers fills this on first use, with one entry per instrument, and the entries are
        /// never removed.
        /// </summary>
        private Dictionary<IInstrument, (DividendValuator, PositionExecutor, InstrumentExecutor)> _handlers;
        /// <summary>
        /// True marks an instrument whose entry trigger has already fired; it is reset to false at
        /// market open and after an opening trigger fires.
        /// </summary>
        protected Dictionary<IInstrument, bool> _tradedToday = new Dictionary<IInstrument, bool>();
        /// <summary>
        /// Passed unchanged to each DividendValuator: the noise standard deviation and the bounds
        /// of the random price-to-dividend multiple.
        /// </summary>
        private double _valuationStd;
        private (double, double) _dividendToPriceRange;
        public DividendLongShortPortfolio(AMAgentManager manager, AMAgentEventsHandler events,
           (int, int) forecastRange, (int, int) executionRange, (double, double) sizeRange, ExecutionAlgoEnum[] algoDistribution, 
           double entryThreshold, double defaultVol, int daysToWait, 
           IExternalMarketRPCClient externalMarket, double valuationStd, (double,double) dividendToPriceRange) :
           base(manager, events, forecastRange, executionRange, sizeRange, algoDistribution, entryThreshold, defaultVol)
        {
            _daysToWait = daysToWait;
            _externalMarket = externalMarket;
            _handlers = new Dictionary<IInstrument, (DividendValuator, PositionExecutor, InstrumentExecutor)>();
            _valuationStd = valuationStd;
            _dividendToPriceRange = dividendToPriceRange;
        }

        /// <summary>
        /// Runs once per day for each stored book after warm-up. It refreshes the valuation for the
        /// current day number. An executor in Rest mode is carried forward with no valuation;
        /// otherwise the entry trigger runs.
        /// </summary>
        protected override void CheckValuation(IInstrument inst, double price)
        {
            (DividendValuator valuator, PositionExecutor executor, InstrumentExecutor iExec) = GetHandlers(inst);
            // Passing the day number selects the three-argument overload; the two-argument
            // overload throws.
            valuator.DailyValuationUpdate(price, null, _dayNumber);
            ExecutionModeEnum mode = executor.CheckPosition();
            if (mode == ExecutionModeEnum.Rest)
            {
                executor.ExecuteNextDay(double.NaN, true);
                _tradedToday[inst] = false;
                return;
            }else if (CheckForEntryTrigger(inst, price, true))
            {
                _tradedToday[inst] = false;
            }
        }

        /// <summary>
        /// Returns true when a new position is started here, or when one was already started
        /// earlier today. Before deciding, it cuts short any unfinished order that now runs against
        /// the valuation.
        /// </summary>
        protected bool CheckForEntryTrigger(IInstrument inst, double price, bool occurredOnOpen)
        {
            (DividendValuator valuator, PositionExecutor executor, InstrumentExecutor iExec) = GetHandlers(inst);
            (double dollarPctDiff, double pctDiff) = valuator.CalcPctDiffs(price);
            // The valuation is below price but the target still calls for buying, so setting the
            // target to the current position stops the rest of the buy. The next branch does the
            // same for an unfinished sell when the valuation is above price.
            if (dollarPctDiff < 0 && executor.Target - _manager.GetPosition(inst).PositionSize > 0)
            {
                executor.Target = _manager.GetPosition(inst).PositionSize;
            }
            else if(dollarPctDiff>0 && executor.Target- _manager.GetPosition(inst).PositionSize<0)
            {
                executor.Target = _manager.GetPosition(inst).PositionSize;
            }
            ExecutionModeEnum mode = executor.CheckPosition();
            // This check comes after the target clamp, so the clamp still applies to instruments
            // already traded today.
            if (_tradedToday[inst])
            {
                return true;
            }
            else if (mode == ExecutionModeEnum.Rest)
            {
                return false;
            }
            else if (mode == ExecutionModeEnum.Executing)
            {
                return false;
            }
            else if (Math.Abs(dollarPctDiff) >= _entryThreshold)
            {
                // Size falls as volatility rises. Example: if NextAllocationDollars /
                // (AnnualizedScaler * LastVolatility) is 120.4, posDelta is +120 when undervalued
                // and -120 when overvalued.
                long posDelta = Math.Sign(dollarPctDiff) * (long)Math.Round(NextAllocationDollars / (AnnualizedScaler * valuator.LastVolatility));
                // A target already on the same side as the new delta means the position is held or
                // being built that way, so no second entry is made.
                if ((executor.Target * posDelta) > 0)
                {
                    return false;
                }
                executor.InitiatePosition(posDelta, ExecutionPeriod, valuator.LastValuation, false);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Each firing rechecks every stored book at its current mid price. It then schedules the
        /// next check after a random 300 to 1800 seconds, so checks come at irregular times until
        /// market close cancels them.
        /// </summary>
        private void HandleTimerEvent(object sender, TimerEventArgs e)
        {
            if (e.TimerId.Equals(_triggerCheckTimer))
            {
                foreach(KeyValuePair<IInstrument, AMOrderBook> next in _books)
                {
                    if (CheckForEntryTrigger(next.Key, next.Value.Midprice, false))
                    {
                        _tradedToday[next.Key] = true;
                    }
                    
                }
                _manager.ScheduleTimerEvent(_triggerCheckTimer, Time.SecToMillis(Rand.Next(300, 1800)));
            }
        }


        /// <summary>
        /// Does not call the base handler. It clears StartDay on every open. The first instrument
        /// ever seen then decides whether the day starts, based on whether external data exists for
        /// the current day number.
        /// </summary>
        protected override void HandleMarketOpen(object sender, InstrumentEventArgs e)
        {
            _tradedToday[e.Instrument] = false;
            StartDay = false;
            // An instrument joins the waiting set, and the order book handler is attached, only
            // when it is not already waiting.
            if (!_waitingForBooks.ContainsKey(e.Instrument))
            {
                _events.OnOrderBook += HandleOrderBook;
                _waitingForBooks[e.Instrument] = true;
                if (_firstInst == null)
                {
                    _firstInst = e.Instrument;
                }
            }
            if (e.Instrument.Equals(_firstInst))
            {
                StartDay = _externalMarket.HasDataForDay(_dayNumber);
            }
        }

        /// <summary>
        /// Setting each target to the actual position abandons any unfinished execution, so none
        /// carries into the next day.
        /// </summary>
        protected override void HandleMarketClose(object sender, InstrumentEventArgs e)
        {
            base.HandleMarketClose(sender, e);
           
            _manager.CancelTimerEvent(_triggerCheckTimer);
            _events.OnTimerEvent -= HandleTimerEvent;
            foreach(KeyValuePair< IInstrument, AMOrderBook> next in _books)
            {
                (DividendValuator valuator, PositionExecutor executor, InstrumentExecutor iExec) = GetHandlers(next.Key);
                executor.Target = _manager.GetPosition(next.Key).PositionSize;
                executor.CheckPosition();
            }
            // Only the first instrument's close moves the day forward, so the counter rises once
            // per day however many instruments close.
            if (e.Instrument.Equals(_firstInst))
            {
                _dayNumber++;
            }
        }

        /// <summary>
        /// One-sided books are dropped before they are stored, so _books only ever holds two-sided
        /// books.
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

                // Reached once all awaited instruments have sent a two-sided book. StartDay is
                // cleared at once, so later books only update _books.
                if (_waitingForBooks.Count == 0)
                {
                    StartDay = false;
                    // On a warm-up day the day is counted, but no valuation, logging or timer
                    // takes place.
                    if (_daysWaited < _daysToWait)
                    {
                        _daysWaited++;
                        return;
                    }

                    foreach (KeyValuePair<IInstrument, AMOrderBook> next in _books)
                    {
                        CheckValuation(next.Key, next.Value.Midprice);
                        LogAgentParameters(next.Key, e.Timestamp, next.Value.Midprice);
                    }

                    // The first trigger check comes 60 to 300 seconds after the day's valuations;
                    // HandleTimerEvent then keeps rescheduling itself.
                    _manager.ScheduleTimerEvent(_triggerCheckTimer, Time.SecToMillis(Rand.Next(60, 300)));
                    _events.OnTimerEvent += HandleTimerEvent;
                }
            }
        }
        /// <summary>
        /// Creates and caches the three handlers on the first request. The valuator reads the daily
        /// bars of the same InstrumentExecutor, and all three receive the agent's Rand instance.
        /// </summary>
        private (DividendValuator, PositionExecutor, InstrumentExecutor) GetHandlers(IInstrument inst)
        {
            (DividendValuator, PositionExecutor, InstrumentExecutor) handlers;
            if (!_handlers.TryGetValue(inst, out handlers))
            {
                
                InstrumentExecutor iExec = new InstrumentExecutor(inst, _manager, _events, Rand);
                PositionExecutor executor = new PositionExecutor(iExec, _manager.GetPosition(inst), _algoDistribution, null);
                
                DividendValuator valuator = new DividendValuator(inst, _manager, iExec.DailyBars, _forecastRange, _defaultVol,_externalMarket,_valuationStd,_dividendToPriceRange);
                
                executor.SetRandom(Rand);
                valuator.SetRandom(Rand);

                handlers = (valuator, executor, iExec);
                _handlers[inst] = handlers;
            }
            return handlers;
        }

        /// <summary>
        /// Writes one comma-separated line per instrument per valued day: timestamp in nanoseconds,
        /// local time, agent name, price, valuation, percent difference, dividend,
        /// price-to-dividend multiple and entry threshold.
        /// </summary>
        private void LogAgentParameters(IInstrument instrument, long nanos, double price)
        {
            (DividendValuator, PositionExecutor, InstrumentExecutor) handlers = GetHandlers(instrument);
            DividendValuator valuator = handlers.Item1;
            StringBuilder entryStringBuilder = new StringBuilder();
            entryStringBuilder.Clear();
            entryStringBuilder.Append(nanos).Append(",");
            entryStringBuilder.Append(Time.NanosToLocalString(nanos)).Append(",");
            entryStringBuilder.Append(_manager.Name).Append(",");
            entryStringBuilder.Append(price).Append(",");
            entryStringBuilder.Append(valuator.LastValuation).Append(",");
            entryStringBuilder.Append(valuator.LastPctDiff).Append(",");
            entryStringBuilder.Append(valuator.Dividend).Append(",");
            entryStringBuilder.Append(valuator.PriceToDividend).Append(",");
            entryStringBuilder.Append(_entryThreshold);
            
            VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.DefaultValuation, instrument, entryStringBuilder.ToString());
        }

    }
}
