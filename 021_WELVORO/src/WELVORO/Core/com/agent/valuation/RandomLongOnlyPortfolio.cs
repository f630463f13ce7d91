/*
 * Runs a long-only agent driven by a RandomValuator. When an awaited instrument gets a two-sided
 * book, the agent updates its valuation. It opens a long sized as a share of account value when
 * the valuation is far enough above price. It closes the long once the valuation is at or below
 * price or the forecast horizon runs out. A warm-up day is counted after the last awaited
 * instrument is valued, and no valuation update runs until the warm-up days are used up.
 */
using welvoro.collections.utils;
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.portfolio;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.execution;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.securities;
using System;
using System.Collections.Generic;

namespace welvoro.core.com.agent.valuation
{
    public class RandomLongOnlyPortfolio: RandomPortfolio
    {
        private int _daysToWait;
        private int _daysWaited;

        public RandomLongOnlyPortfolio(AMAgentManager manager, AMAgentEventsHandler events,
           (int, int) forecastRange, (int, int) executionRange, (double, double) sizeRange, ExecutionAlgoEnum[] algoDistribution, double entryThreshold, double defaultVol, int daysToWait) :
           base(manager, events, forecastRange, executionRange, sizeRange, algoDistribution, entryThreshold, defaultVol)
        {
            _daysToWait = daysToWait;
        }

        protected override void CheckValuation(IInstrument inst, double price)
        {
            (RandomValuator valuator, PositionExecutor executor, InstrumentExecutor iExec) = GetHandlers(inst);
            ExecutionModeEnum mode = executor.CheckPosition();
            if (mode == ExecutionModeEnum.Rest)
            {
                // Rest mode continues the pending execution with the last valuation and skips
                // today's valuation update.
                executor.ExecuteNextDay(valuator.LastValuation, true);
                return;
            }
            if (_daysWaited < _daysToWait)
            {
                return;
            }



            (int horizon, double newValuation, double pctDiff, double valScaled) = valuator.DailyValuationUpdate(price);
            double valDiff = (newValuation - price) / price;

            if (mode == ExecutionModeEnum.Flat)
            {
                if (valDiff >= _entryThreshold)
                {
                    // Example: an account value of 1,000,000, a TargetPortfolioPct of 0.02 and a
                    // price of 50 give 400 shares.
                    long posDelta = Math.Sign(valDiff) * (long)Math.Round(_manager.Inventory.AccountValue * TargetPortfolioPct / price);
                    executor.InitiatePosition(posDelta, ExecutionPeriod, newValuation, true);
                }
            }
            else
            {
                if (_manager.GetPosition(inst).isLong())
                {
                    // The exit check runs before the executing branch, so a long still being built
                    // is closed rather than continued.
                    if (valDiff <= 0 || horizon <= 0)
                    {
                        executor.ClosePosition(ExecutionPeriod);
                        return;
                    }
                }
                if (mode == ExecutionModeEnum.Executing)
                {
                    executor.ExecuteNextDay(valuator.LastValuation, true);
                }
            }
        }


        /// <summary>
        /// Only instruments still awaited are handled. A one-sided book leaves the instrument
        /// waiting for its next book.
        /// </summary>
        protected override void HandleOrderBook(object sender, OrderBookEventArgs e)
        {
           
            bool updated;
            if (_waitingForBooks.TryGetValue(e.Instrument, out updated))
            {
                if (!e.OrderBook.HasBothSides())
                {
                    return;
                }
                _books[e.Instrument] = e.OrderBook;

                _waitingForBooks.Remove(e.Instrument);
                CheckValuation(e.Instrument, e.OrderBook.Midprice);
                // The warm-up counter rises once, after the last awaited instrument has been
                // valued.
                if (_waitingForBooks.Count == 0 && _daysWaited < _daysToWait)
                {
                    _daysWaited++;
                }
            }
            
            // Detaching once nothing is awaited stops further books from reaching this handler.
            if (_waitingForBooks.Count == 0)
            {
                _events.OnOrderBook -= HandleOrderBook;
            }
        }

    }
}
