/*
 * Runs a random-valuation strategy over a group of instruments that enter and exit together. Entry
 * needs the average scaled gap across all books to pass a threshold, and every instrument's target
 * is then reset to the same average gap. At day start, order book updates collect a two-sided book
 * for each instrument and skip a set number of start-up days. They then run a valuation pass and
 * start a one-minute timer that rechecks entry until every instrument has acted that day.
 */
using welvoro.collections.time;
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.portfolio;
using welvoro.core.com.agent.tools;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.execution;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.valuation {
    public class RandomSectorRotatePortfolio : RandomPortfolio {
        // waits this number of days before first trade
        private int _daysToWait;
        private int _daysWaited;
        private string _triggerCheckTimer = "CheckForTrigger";
        protected Dictionary<IInstrument, bool> _tradedToday = new Dictionary<IInstrument, bool>();

        public RandomSectorRotatePortfolio(AMAgentManager manager,
            AMAgentEventsHandler events,
            (int, int) forecastRange,
            (int, int) executionRange,
            (double, double) sizeRange,
            ExecutionAlgoEnum[] algoDistribution,
            double entryThreshold,
            double defaultVol,
            int daysToWait) : base(manager, events, forecastRange, executionRange, sizeRange, algoDistribution, entryThreshold, defaultVol) {
            _daysToWait = daysToWait;
        }

        protected override void CheckValuation(IInstrument inst,
            double price) {
            GetHandlers(inst);
            // Acts only once every tracked book is present, since the averages below need a price
            // for each instrument.
            if (_books.Values.All(b => b != null)) {
                // check if we should close, and check that we don't close and open.
                // READY_FOR_CLOSE
                if (handlers.Count(h => h.Value.executor.CheckPosition().Equals(ExecutionModeEnum.READY_FOR_CLOSE)) > 0) {
                    // If any instrument is ready to close, every instrument's executor gets
                    // ExecuteNextDay with no valuation, which keeps the group in step.
                    handlers.All((h) => {
                        _tradedToday[h.Key] = true;
                        return h.Value.executor.ExecuteNextDay(double.NaN);
                    });
                } else {
                    // all books have valuations
                    int currentForecastHorizon = ForecastHorizon;
                    // ForecastHorizon is read once, so every valuator that draws a new target gets
                    // the same horizon. The average is of the scaled gap (Item4), and each call
                    // also advances that valuator's daily countdown.
                    double currentAvgPctDiff =
                            _books
                            .Average(
                                b => GetHandlers(b.Key).forecaster
                                    .DailyValuationUpdate(b.Value.Midprice, currentForecastHorizon).Item4);
                    // check for NEW
                    if (handlers.All(h => h.Value.executor.CheckPosition().Equals(ExecutionModeEnum.NEW))) {
                        // check if we exceed entry threshold
                        CheckForEntryTrigger(true);
                    } else if (handlers.Any(h => h.Value.forecaster.LastHorizon <= 0)) {
                        // check if we should close
                        int execPeriod = ExecutionPeriod;
                        // When any instrument's horizon has expired, every position is closed over
                        // one ExecutionPeriod shared by the group.
                        handlers.All(
                            h => {
                                _tradedToday[h.Key] = true;
                                return h.Value.executor.ClosePosition(execPeriod);
                            });
                    } else {
                        // check if we execute
                        foreach (var p in handlers) {
                            // Execution goes ahead only where the position's sign matches the
                            // average scaled gap. A long position of 100 with an average of 0.02
                            // gives 2 > 0 and executes; a short position would not.
                            if (p.Value.executor.CheckPosition().Equals(ExecutionModeEnum.EXECUTING)
                                && _manager.GetPosition(p.Key).PositionSize * currentAvgPctDiff > 0) {
                                // we always open on close if executing
                                var result = p.Value.executor.ExecuteNextDay(
                                        valuation: p.Value.forecaster.LastValuation);
                                if (result) {
                                    _tradedToday[p.Key] = true;
                                }
                            }
                        }
                    }
                }

            }

        }

        // valuations have been updated when calling this
        protected bool CheckForEntryTrigger(bool occurredOnOpen) {
            // Entry is considered only while every executor is NEW, so no instrument is opened
            // twice.
            if (!handlers.All(h => h.Value.executor.CheckPosition().Equals(ExecutionModeEnum.NEW))) {
                return false;
            }
            // get combined pct diff, scaled pct diff
            double combinedScaled = 0;
            double combinedDiff = 0;
            foreach (var p in _books) {
                var (diff, scaled) =
                        GetHandlers(p.Key).forecaster
                            .CalcPctDiffs(p.Value.Midprice);
                combinedScaled += scaled;
                combinedDiff += diff;
            }
            combinedDiff = combinedDiff / _books.Count;
            combinedScaled = combinedScaled / _books.Count;
            // Example: scaled gaps of 0.04 and 0.02 average to 0.03, which does not pass a
            // threshold of 0.05.
            if (Math.Abs(combinedScaled) < _entryThreshold) {
                return false;
            } else {
                // update handlers
                foreach (var p in handlers) {
                    // we have to update valuation for all instruments to keep in sync
                    GetHandlers(p.Key).forecaster
                        .SetValuation(
                            price: _books[p.Key].Midprice,
                            pctDiff: combinedDiff,
                            forecastHorizon: p.Value.forecaster.LastHorizon);
                }
                // open position on all, before execution
                var assetWeight = NextAllocationDollars;
                var execPeriod = ExecutionPeriod;
                foreach (var p in _books) {
                    // Size is the dollar allocation divided by annualized volatility, signed by
                    // the average unscaled gap. For example, 10,000 / (16 * 2.5) = 250 units,
                    // short if combinedDiff is negative.
                    var position = Convert.ToInt64(Math.Sign(combinedDiff) *
                                    Math.Round(
                                        assetWeight /
                                            (AnnualizedScaler * handlers[p.Key].forecaster.LastVolatility)));
                    // take position
                    handlers[p.Key].executor.InitiatePosition(
                        position,
                        execPeriod,
                        handlers[p.Key].forecaster.LastValuation,
                        useNormalDelay: occurredOnOpen);
                    _tradedToday[p.Key] = true;
                }
                return true;
            }
        }

        private void HandleTimerEvent(object sender, TimerEventArgs e) {
            if (e.TimerId.Equals(_triggerCheckTimer)) {
                // Skips the recheck once every instrument has acted since its last open; an empty
                // dictionary also counts as all done.
                if (_tradedToday.All(t => t.Value)) {
                    // no need to check if already traded today
                    return;
                } else {
                    // do pricing update and check for trigger
                    CheckForEntryTrigger(false);
                }
            }
        }

        protected override void HandleMarketOpen(object sender, InstrumentEventArgs e) {
            base.HandleMarketOpen(sender, e);
            // Clears this instrument's flag so the timer can trigger entry again today.
            _tradedToday[e.Instrument] = false;
        }

        protected override void HandleMarketClose(object sender, InstrumentEventArgs e) {
            base.HandleMarketClose(sender, e);
            // The timer and its subscription are removed at close because HandleOrderBook adds
            // them again once the next day's books arrive. Leaving the handler attached would make
            // it run twice per timer event.
            _manager.CancelTimerEvent(_triggerCheckTimer);
            _events.OnTimerEvent -= HandleTimerEvent;
        }

        // calls CheckValuation
        protected override void HandleOrderBook(object? sender, OrderBookEventArgs e) {
            // One-sided books give no usable midprice, so they are neither stored nor counted
            // toward day start.
            if (!e.OrderBook.HasBothSides()) {
                return;
            }
            _books[e.Instrument] = e.OrderBook;
            if (StartDay) {
                if (_waitingForBooks.TryGetValue(e.Instrument, out var _)) {
                    _waitingForBooks.Remove(e.Instrument);
                }
                // Once the last awaited instrument reports, the day-start work runs once and
                // StartDay is cleared.
                if (_waitingForBooks.Count == 0) {
                    StartDay = false;
                    // do not trade first <X> days on start up
                    if (_daysWaited < _daysToWait) {
                        _daysWaited += 1;
                        return;
                    } else {
                        // Runs the group valuation pass; the instrument passed is just the one
                        // whose book completed the set.
                        CheckValuation(e.Instrument, e.OrderBook.Midprice);
                        // after getting books from all instruments, set timer event every 1 min
                        _manager.SchedulePeriodicTimerEvent(_triggerCheckTimer, Time.MinToMillis(1));
                        _events.OnTimerEvent += HandleTimerEvent;

                    }
                };
            }
        }

    }
}
