/*
 * Runs an abstract intraday trading agent that turns per-instrument IntradayTarget objects into
 * orders through the agent manager. init subscribes the handlers to the events handler. The start
 * handler reads the external config. The first market open of each configured symbol registers
 * that symbol's expected position, cancel-timer name, empty target and OHLCV stream. Trades then
 * feed those streams and fire the stop-loss, take-profit and entry triggers of the current target,
 * and CheckTarget compares each target size with _expectedPosition. That expected position moves
 * as soon as an order is sent and moves back by the unfilled amount when an order fails, while
 * end-of-day timers flatten or freeze positions and market close may redraw the strategy
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using welvoro.collections.time;
using welvoro.core.com.agent.execution;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.core.com.agent.tools;
using welvoro.logging.com.basic;
using welvoro.collections.buffers;
using welvoro.collections.utils;
using C5;

namespace welvoro.engine.com.agents.intraday
{
    public abstract class IntradayAgent : AMAgent
    {
        /// <summary>
        /// DefaultVol is the fraction of midprice used as volatility while a stream has fewer than
        /// three close-to-close returns; MinVol is the fraction used for the volatility floor in
        /// MinAnnualizedVolatility.
        /// </summary>
        public virtual double DefaultVol => 0.01;
        public virtual double MinVol => 0.0025;

        public string Name { get; set; }
        public AMAgentManager Manager { get; set; }
        public AMAgentEventsHandler EventsHandler { get; set; }
        public bool Initialized { get; set; }

        public IntradayTrader_ExternalConfig Config { get; private set; }

        public long TriggerMillis { get; private set; }
        public int Lookback { get; private set; }
        public double StopMultiplier { get; private set; }
        public double Parameter { get; private set; }
        public bool RecalcParamsOnLoss { get; private set; }
        public (double, double) RangeStopMultiplier { get; private set; }
        public (double, double) RangeParameter { get; private set; }

        public Dictionary<IInstrument, IntradayTarget> TargetPositions { get; private set; }
        public double InitialAccountValue { get; private set; }

        /// <summary>
        /// Draws a fresh amount on each read: 0.5% of InitialAccountValue plus 2% per unit of
        /// absolute Gaussian draw, capped at 50%; with 1,000,000 and a draw of 1.0 this gives
        /// 1,000,000 * 0.025 = 25,000, and the cap is reached once the absolute draw is 24.75 or
        /// more.
        /// </summary>
        public virtual double NextAllocationDollars => InitialAccountValue <= 0.0 ? 0.0 
                        : InitialAccountValue * Math.Min(0.5, 0.005 + 0.02 * Math.Abs(RandomUtils.BoxMullerGaussian(_random)));

        public double AnnualizedScaler { get; protected set; }
        public double DailyAnnualizedScaler { get; protected set; }

        public virtual int NextPassiveJoinParameter => _random.Next(-1, 1);
        public virtual int NextPassiveCrossParameter => _random.Next(10, 10);
        /// <summary>
        /// Returns 0 or 1 with equal odds and picks which of the two passive order methods
        /// PlaceOrder uses.
        /// </summary>
        public virtual int NextPricingSide => _random.Next(0, 2);
        /// <summary>
        /// Delay before an instrument's CXL_ timer fires and cancels its resting passive orders:
        /// 30,000 to 299,999 ms, since Random.Next excludes the upper bound.
        /// </summary>
        public long NextPassiveCxlMillis => _random.Next(30_000, 300_000);

        public bool GetFlatOnClose { get; private set; }

        /// <summary>
        /// CalcTargetSize returns at least this size unless the allocation is zero.
        /// </summary>
        public long MinimumSize => 1;

        /// <summary>
        /// Position the agent will hold once every order it has sent fills; it changes when orders
        /// are sent, not when fills arrive, and HandleMarketOrderFailed takes back the unfilled
        /// part.
        /// </summary>
        protected Dictionary<IInstrument, long> _expectedPosition = new Dictionary<IInstrument, long> { };
        /// <summary>
        /// The two timer maps mirror each other so a timer id can be resolved to its instrument and
        /// an instrument to its "CXL_" + symbol timer name.
        /// </summary>
        protected Dictionary<string, IInstrument> _cxlTimerNameToInst = new Dictionary<string, IInstrument>();
        protected Dictionary<IInstrument, string> _cxlTimerInstToName = new Dictionary<IInstrument, string>();

        private MarketStateUtil _marketState = new MarketStateUtil();

        protected static double EPSILON = 1e-6;

        /// <summary>
        /// Number of consecutive days with no account value change that forces a parameter redraw
        /// in HandleMarketClose.
        /// </summary>
        private int _maxNoPLDays = 3;
        /// <summary>
        /// Set when a non-null target is still unmet after the second EOD signal with
        /// GetFlatOnClose off; HandleMarketOpen turns it into a _sodCallChk flag for the next
        /// session.
        /// </summary>
        private Dictionary<IInstrument, bool> _eodWTarget = new Dictionary<IInstrument, bool> { };
        /// <summary>
        /// When true, the next trade on the instrument re-runs order cancellation or CheckTarget
        /// once, to resume a target carried over the close.
        /// </summary>
        private Dictionary<IInstrument, bool> _sodCallChk = new Dictionary<IInstrument, bool> { };
        /// <summary>
        /// Drawn once, between 15 and 30, on the first instrument open and then shared by every
        /// OHLCV stream this agent creates.
        /// </summary>
        private int _volScaleLookback;

        protected Random _random;
        private Dictionary<IInstrument, OHLCVStream> _ohlcv = new Dictionary<IInstrument, OHLCVStream>();
        protected List<string> _agentSymbols;
        protected double zeroInfoReversionFactor;

        private EodSignaler _eodSignaler;
        /// <summary>
        /// Both EOD flags are set by the signaler's timers and cleared in HandleMarketClose.
        /// </summary>
        private bool _eod1Fired;
        private bool _eod2Fired;
        /// <summary>
        /// One flag for all instruments: the first open sets it and the first close clears it.
        /// </summary>
        private bool _isOpen = false;

        /// <summary>
        /// Kept only to describe the last handled event in the exception thrown by CheckTarget.
        /// </summary>
        private long _lastUpdateNanos;
        private string _lastUpdateMsg;
        private double _lastAccountValue;
        private int _noPLDays;

        public IntradayAgent(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Manager and EventsHandler must be set before this call. HandleInitialMarketOpen is
        /// subscribed before HandleMarketOpen, so on an open event the instrument is registered
        /// before the open handler reads its dictionaries. Exceptions are printed and rethrown.
        /// </summary>
        public virtual bool init()
        {
            try
            {
                EventsHandler.OnStart += HandleStart;
                EventsHandler.OnFutureEventList += HandleFutureEvents;
                EventsHandler.OnTradeOccurred += LogAgentStatsOnTrade;
                EventsHandler.OnMarketOpen += HandleInitialMarketOpen;
                EventsHandler.OnMarketOpen += HandleMarketOpen;
                EventsHandler.OnMarketOrderFailed += HandleMarketOrderFailed;
                EventsHandler.OnMarketOrderComplete += HandleMarketOrderComplete;
                EventsHandler.OnTimerEvent += HandleTimerEvent;
                EventsHandler.OnTimeAndSales += HandleTimeAndSales;
                EventsHandler.OnMarketClose += HandleMarketClose;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
                throw;
            }

            return true;
        }

        private void HandleTimeAndSales(object sender, TimeAndSalesEventArgs e)
        {
            SetLastUpdateNanos(e.Timestamp, $"TimeAndSales{e.Instrument.Symbol}");

            // Buy-side trades are passed as +1 and every other side as -1. The indexer throws for
            // an instrument that never had a market open, because only HandleInitialMarketOpen
            // adds streams.
            _ohlcv[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size,
                e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);

            // Instruments this agent did not register have no entry and are skipped; a registered
            // instrument with a null target has nothing to watch.
            if (TargetPositions.TryGetValue(e.Instrument, out var target))
            {
                if (target == null)
                {
                    return;
                }

                // The flag is cleared before acting, so a carried-over target is re-checked only
                // on the first trade of the session.
                if (_sodCallChk[e.Instrument])
                {
                    _sodCallChk[e.Instrument] = false;
                    if (!CancelMarketOrders(e.Instrument))
                    {
                        CheckTarget(e.Instrument);
                    }
                }

                // Once the stop has fired, no other trigger is evaluated for this target.
                if (target.StopLossTiggered)
                {
                    return;
                }

                // The stop check runs first: a long stops out at or below StopLoss, a short at or
                // above it. When working orders exist, CancelMarketOrders returns true and no
                // order is placed here; the new order waits for a later CheckTarget call, such as
                // the one in HandleMarketOrderFailed.
                if ((target.Direction > 0 && e.TimeAndSales.Price <= target.StopLoss) ||
                    (target.Direction < 0 && e.TimeAndSales.Price >= target.StopLoss))
                {
                    target.TriggerExit(false);
                    if (!CancelMarketOrders(e.Instrument))
                    {
                        CheckTarget(e.Instrument);
                        return;
                    }
                }
                else
                {
                    if (target.TakeProfitTriggered)
                    {
                        return;
                    }

                    // Take profit mirrors the stop: a long exits at or above TakeProfit, a short
                    // at or below it; TriggerExit gets true here and false for the stop.
                    if ((target.Direction > 0 && e.TimeAndSales.Price >= target.TakeProfit) ||
                        (target.Direction < 0 && e.TimeAndSales.Price <= target.TakeProfit))
                    {
                        target.TriggerExit(true);
                        if (!CancelMarketOrders(e.Instrument))
                        {
                            CheckTarget(e.Instrument);
                            return;
                        }
                    }
                    else
                    {
                        if (target.EntryTriggered)
                        {
                            return;
                        }

                        // A reversion entry buys a long when price falls to TargetPrice or below
                        // (a short when it rises to it or above), while a momentum entry triggers
                        // on a move through TargetPrice in the target's own direction.
                        if (!target.MomentumEntry)
                        {
                            if ((target.Direction > 0 && e.TimeAndSales.Price <= target.TargetPrice) ||
                                (target.Direction < 0 && e.TimeAndSales.Price >= target.TargetPrice))
                            {
                                target.TriggerEntry();
                                if (!CancelMarketOrders(e.Instrument))
                                {
                                    CheckTarget(e.Instrument);
                                    return;
                                }
                            }
                        }
                        else if ((target.Direction > 0 && e.TimeAndSales.Price >= target.TargetPrice) ||
                            (target.Direction < 0 && e.TimeAndSales.Price <= target.TargetPrice))
                        {
                            target.TriggerEntry();
                            if (!CancelMarketOrders(e.Instrument))
                            {
                                CheckTarget(e.Instrument);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignored while the market is closed, and after the first EOD signal with GetFlatOnClose
        /// on only null (flatten) targets are accepted. Working orders are cancelled first and the
        /// target is acted on later; with no working orders CheckTarget places orders at once.
        /// </summary>
        public void SetTarget(IInstrument inst, IntradayTarget target)
        {
            if (!_isOpen)
            {
                return;
            }
            
            if (_eod1Fired && target != null && GetFlatOnClose)
            {
                return;
            }

            TargetPositions[inst] = target;
            if (!CancelMarketOrders(inst))
            {
                CheckTarget(inst);
            }
        }

        /// <summary>
        /// Returns null for a registered instrument with no target and throws for an instrument
        /// that was never registered.
        /// </summary>
        public IntradayTarget GetTarget(IInstrument inst)
        {
            return TargetPositions[inst];
        }

        /// <summary>
        /// Randomly chooses either price-to-side with a join parameter or depth-up with a cross
        /// parameter, so the passive pricing varies between orders.
        /// </summary>
        private void PlaceOrder(IInstrument inst, long pos, string comment)
        {
            if (NextPricingSide == 0)
            {
                Manager.PlaceMarketOrder(inst, pos, MarketOrderMethod.PASSIVE_PRICE_TO_SIDE,
                    NextPassiveJoinParameter, comment);
            }
            else
            {
                Manager.PlaceMarketOrder(inst, pos, MarketOrderMethod.PASSIVE_DEPTH_UP,
                    NextPassiveCrossParameter, comment);
            }
        }

        /// <summary>
        /// Returns without ordering while cancels are pending for the instrument, leaving the work
        /// to a later call once they clear.
        /// </summary>
        protected void CheckTarget(IInstrument inst)
        {
            if (Manager.HasPendingMarketOrderCancels(inst))
            {
                return;
            }

            var target = TargetPositions[inst];
            var currentPosition = _expectedPosition[inst];

            // A null target means the expected position must go to zero, which is only allowed
            // once an EOD signal has fired.
            if (target == null)
            {
                if (currentPosition == 0)
                {
                    return;
                }
                else if (_eod2Fired)
                {
                    // After the second EOD signal the whole remaining position is closed with an
                    // aggressive firm order, and no cancel timer is scheduled.
                    Manager.CancelTimerEvent(_cxlTimerInstToName[inst]);
                    Manager.PlaceMarketOrder(inst, -currentPosition, MarketOrderMethod.AGGRESSIVE_FIRM, 0, "eod2");
                    _expectedPosition[inst] += -currentPosition;
                }
                else if (_eod1Fired)
                {
                    // After only the first signal the close is passive, and a cancel timer pulls
                    // whatever is still resting after NextPassiveCxlMillis.
                    Manager.CancelTimerEvent(_cxlTimerInstToName[inst]);
                    PlaceOrder(inst, -currentPosition, "eod1");
                    Manager.ScheduleTimerEvent(_cxlTimerInstToName[inst], NextPassiveCxlMillis);
                    _expectedPosition[inst] += -currentPosition;
                }
                else
                {
                    throw new Exception("Non-zero Expected Position With Null Target Outside of EOD. Agent: " + Name +
                        " Instrument: " + inst + " ExpectedPosition: " + currentPosition + " \n OrderBook Has Sides: " 
                        + Manager.GetOrderBookForInstrument(inst).HasBothSides() + " Last Update: " + _lastUpdateNanos +
                        " update source: " + _lastUpdateMsg);
                }

                return;
            }

            // Order size is the gap to the target: a target of 300 with 100 expected gives +200,
            // and a target of -200 with 100 expected gives -300.
            var netPosition = target.TargetSize - currentPosition;

            if (netPosition == 0)
            {
                return;
            }

            // Without flat-on-close, an unmet target after the second signal is carried to the
            // next open instead of being traded into the close.
            if (!GetFlatOnClose && _eod2Fired)
            {
                _eodWTarget[inst] = true;
                return;
            }

            // A stop loss goes out as an aggressive firm order. If no trigger has fired, no branch
            // matches and nothing is sent until HandleTimeAndSales fires one.
            if (target.StopLossTiggered)
            {
                Manager.CancelTimerEvent(_cxlTimerInstToName[inst]);
                Manager.PlaceMarketOrder(inst, netPosition, MarketOrderMethod.AGGRESSIVE_FIRM, 
                    0, "stop loss");
                _expectedPosition[inst] += netPosition;
            }
            else if (target.TakeProfitTriggered)
            {
                Manager.CancelTimerEvent(_cxlTimerInstToName[inst]);
                PlaceOrder(inst, netPosition, "take profit");
                Manager.ScheduleTimerEvent(_cxlTimerInstToName[inst], NextPassiveCxlMillis);
                _expectedPosition[inst] += netPosition;
            }
            else if (target.EntryTriggered)
            {
                // Momentum and reversion entries are placed the same way, passively with a cancel
                // timer, and differ only in the order comment.
                if (target.MomentumEntry)
                {
                    Manager.CancelTimerEvent(_cxlTimerInstToName[inst]);
                    PlaceOrder(inst, netPosition, "momentum entry");
                    Manager.ScheduleTimerEvent(_cxlTimerInstToName[inst], NextPassiveCxlMillis);
                    _expectedPosition[inst] += netPosition;
                }
                else
                {
                    Manager.CancelTimerEvent(_cxlTimerInstToName[inst]);
                    PlaceOrder(inst, netPosition, "reversion entry");
                    Manager.ScheduleTimerEvent(_cxlTimerInstToName[inst], NextPassiveCxlMillis);
                    _expectedPosition[inst] += netPosition;
                }
            }

        }

        private void HandleTimerEvent(object sender, TimerEventArgs e)
        {
            SetLastUpdateNanos(e.Timestamp, "Timer");

            // Cancel timers are checked first; cancelling leaves the order-failed handler to
            // adjust the expected position and re-check the target.
            if (_cxlTimerNameToInst.TryGetValue(e.TimerId, out var inst))
            {
                CancelMarketOrders(inst);
            }
            else if (e.TimerId.Equals(EodSignaler.EOD_FIRST))
            {
                _eod1Fired = true;
                if (GetFlatOnClose)
                {
                    // The loop runs over a copy of the keys because SetTarget writes to
                    // TargetPositions during the loop.
                    foreach (var tinst in TargetPositions.Keys.ToList())
                    {
                        SetTarget(tinst, null);
                    }
                }
            }
            else if (e.TimerId.Equals(EodSignaler.EOD_SECOND))
            {
                _eod2Fired = true;
                if (GetFlatOnClose)
                {
                    // Setting null again at the second signal makes CheckTarget close any rest
                    // aggressively instead of passively.
                    foreach (var tinst in TargetPositions.Keys.ToList())
                    {
                        SetTarget(tinst, null);
                    }
                }
                else
                {
                    // Without flat-on-close, working orders are pulled and CheckTarget then
                    // records unmet targets in _eodWTarget.
                    foreach (var tinst in TargetPositions.Keys.ToList())
                    {
                        CancelMarketOrders(tinst);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true whenever the instrument has any active order, including AGGRESSIVE_FIRM
        /// ones that are left to finish. Callers then hold off placing new orders, and the
        /// instrument's cancel timer is dropped.
        /// </summary>
        protected bool CancelMarketOrders(IInstrument inst)
        {
            bool didCancel = false;

            foreach (var order in Manager.GetActiveMarketOrders())
            {
                if (order.Value.Inst.Equals(inst))
                {

                    if (order.Value.Method != MarketOrderMethod.AGGRESSIVE_FIRM)
                    {
                        if (!Manager.CancelMarketOrder(order.Key))
                        {
                            Console.Out.WriteLine("Unable To Cancel Market Order for Agent " + Name + " Inst " + inst.Symbol + " Id " + order.Key);
                        }
                    }

                    didCancel = true;
                }
            }

            if (didCancel)
            {
                Manager.CancelTimerEvent(_cxlTimerInstToName[inst]);
            }

            return didCancel;
        }

        private void HandleFutureEvents(object sender, FutureEventListArgs e)
        {
            _marketState.Initialize(e);
        }

        private void HandleStart(object sender, ConfigEventArgs e)
        {
            // The generator is seeded per matching market ID, so every random draw this agent
            // makes comes from that sequence.
            _random = AMRandom.Instance.GetRandomForSim((int) e.Config.MatchingMarketID);

            // Only this config type sets the fields below, TargetPositions included.
            if (e.Config is IntradayTrader_ExternalConfig config)
            {
                Config = config;

                TriggerMillis = Time.SecToMillis(config.TriggerSecs);
                DailyAnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / Time.MillisPerTradingDay);
                AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / Time.MillisPerTradingDay);

                Lookback = config.Lookback;
                RecalcParamsOnLoss = config.RecalcParamsOnLoss;
                RangeStopMultiplier = config.RangeStopMultiplier;
                RangeParameter = config.RangeParameter;
                _agentSymbols = config.AgentSymbols;
                // The account is initialized before its value is read, so InitialAccountValue and
                // _lastAccountValue start at the opening account value.
                Manager.Inventory.InitializeAccount(config.InitialAgentCash, "USD", 1.0, 1.0);
                _lastAccountValue = Manager.Inventory.AccountValue;
                InitialAccountValue = Manager.Inventory.AccountValue;

                TargetPositions = new Dictionary<IInstrument, IntradayTarget>();

                Parameter = config.Parameter;
                StopMultiplier = config.StopMultiplier;
                zeroInfoReversionFactor = config.ZeroInfoReversionFactor;

                GetFlatOnClose = config.GetFlatOnClose;

            }
        }

        private void LogAgentStatsOnTrade(object sender, TradeEventArgs e)
        {
            Manager.ProcessLogForInstrument(e.Timestamp, e.Instrument);
        }

        //WARNING: We assume market open and close are called before any other event is called on same nano.
        // If called after anything else they will never be called but the simulation will run normally.
        // This is the case because book snapshots are taken at the same time we call this callback.
        // This would cause the PF to be empty before creating our trackers preventing us from logging anything.
        private void HandleInitialMarketOpen(object sender, InstrumentEventArgs e)
        {
            // Each configured symbol is registered once: removing it from _agentSymbols means a
            // later open skips this block. The EodSignaler is built for the first registered
            // instrument only, and its open handler is invoked by hand for this same event.
            if (_agentSymbols.Contains(e.Instrument.Symbol))
            {
                _expectedPosition.Add(e.Instrument, 0);
                _agentSymbols.Remove(e.Instrument.Symbol);
                string timerName = "CXL_" + e.Instrument.Symbol;
                _cxlTimerInstToName.Add(e.Instrument, timerName);
                _cxlTimerNameToInst.Add(timerName, e.Instrument);
                TargetPositions.Add(e.Instrument, null);
                _eodWTarget.Add(e.Instrument, false);
                _sodCallChk.Add(e.Instrument, false);
                if (_eodSignaler == null)
                {
                    _eodSignaler = new EodSignaler(e.Instrument, EventsHandler, Manager, _marketState, _random);
                    _eodSignaler.HandleMarketOpen(sender, e);
                }
            }

            // Every instrument that opens gets a stream, configured or not, so HandleTimeAndSales
            // and HandleMarketClose can index _ohlcv for it.
            if (!_ohlcv.TryGetValue(e.Instrument, out var _))
            {
                if (_volScaleLookback == 0)
                {
                    _volScaleLookback = _random.Next(15, 31);
                }

                _ohlcv.Add(e.Instrument, new OHLCVStream(_volScaleLookback));
            }

            // This handler unsubscribes itself once all configured symbols have opened; until then
            // it keeps running on every open.
            if (_agentSymbols.Count == 0)
            {
                LogAgentParameters(e.Instrument, e.Timestamp);
                EventsHandler.OnMarketOpen -= HandleInitialMarketOpen;
            }
        }

        private void HandleMarketClose(object sender, InstrumentEventArgs e)
        {
            SetLastUpdateNanos(e.Timestamp, $"MarketClose{e.Instrument.Symbol}");

            _ohlcv[e.Instrument].CloseBar();

            // Because _isOpen is cleared at the end of this method, only the first close of a
            // session runs the P&L check.
            if (_isOpen && RecalcParamsOnLoss)
            {
                var dpnl = Manager.Inventory.AccountValue - _lastAccountValue;

                if (Math.Abs(dpnl) < EPSILON)
                {
                    _noPLDays++;
                }
                else
                {
                    _noPLDays = 0;
                }

                // A loss beyond EPSILON, or the third flat day in a row, redraws both parameters
                // uniformly in their ranges; for example, a range of (1, 3) and a draw of 0.25
                // give 1 + 0.25 * 2 = 1.5.
                if (dpnl < -EPSILON || _noPLDays == _maxNoPLDays)
                {
                    Parameter = RangeParameter.Item1 + (_random.NextDouble() * (RangeParameter.Item2 - RangeParameter.Item1));
                    StopMultiplier = RangeStopMultiplier.Item1 + (_random.NextDouble() * (RangeStopMultiplier.Item2 - RangeStopMultiplier.Item1));
                    LogAgentParameters(e.Instrument, e.Timestamp);
                    _noPLDays = 0;
                }

                _lastAccountValue = Manager.Inventory.AccountValue;
            }

            Manager.ProcessBaseLoggers(e.Timestamp);

            // Resetting these flags makes SetTarget ignore new targets until the next market open.
            _isOpen = false;
            _eod1Fired = false;
            _eod2Fired = false;
        }

        private void HandleMarketOpen(object sender, InstrumentEventArgs e)
        {
            _isOpen = true;
            SetLastUpdateNanos(e.Timestamp, $"MarketOpen{e.Instrument.Symbol}");

            // A target carried over the close is resumed on the first trade of this session
            // through _sodCallChk.
            if (_eodWTarget.TryGetValue(e.Instrument, out var eodWTarget) && eodWTarget)
            {
                _sodCallChk[e.Instrument] = true;
                _eodWTarget[e.Instrument] = false;
            }
        }

        private void HandleMarketOrderFailed(object sender, MarketOrderEventArgs e)
        {
            SetLastUpdateNanos(e.Timestamp, $"MarketOrderFailed{e.Instrument.Symbol}");
            // FilledAmount is treated as a magnitude: a buy of +100 with 30 filled leaves 70
            // unfilled and lowers the expected position by 70, and a sell of -100 with 30 filled
            // raises it by 70.
            var netFailedToFill = (Math.Sign(e.Order.Amount) * e.Order.Amount) - e.Order.FilledAmount;
            _expectedPosition[e.Instrument] += -1 * Math.Sign(e.Order.Amount) * netFailedToFill;

            if (_isOpen)
            {
                CheckTarget(e.Instrument);
            }
        }

        private void HandleMarketOrderComplete(object sender, MarketOrderEventArgs e)
        {
            SetLastUpdateNanos(e.Timestamp, $"MarketOrderCompleted{e.Instrument.Symbol}");
            // The target is cleared only when both the expected and the actual position are flat;
            // after the close SetTarget ignores this.
            if (_expectedPosition[e.Instrument] == 0 && Manager.GetPosition(e.Instrument).isFlat())
            {
                SetTarget(e.Instrument, null);
            }
        }

        /// <summary>
        /// Returns an unsigned size: allocation dollars divided by annualized volatility. For
        /// example, with 25,000 dollars, a midprice of 100 and no return history, volatility is 1.0
        /// times the scaler against a floor of 0.25 times it, so the size is 25,000 divided by that
        /// scaler, rounded. The allocation is drawn before the zero check, so a random draw is used
        /// even when 0 is returned.
        /// </summary>
        public virtual long CalcTargetSize(IInstrument inst, OHLCVStream stream = null)
        {
            var dollarsToAllocate = NextAllocationDollars;

            if (stream == null)
            {
                stream = _ohlcv[inst];
            }

            var currentMid = Manager.GetOrderBookForInstrument(inst).Midprice;
            var volatility = CalcVolatilityAnnualized(stream, currentMid);
            var minVol = MinAnnualizedVolatility(currentMid);

            if (volatility < minVol)
            {
                volatility = minVol;
            }

            if (dollarsToAllocate < EPSILON)
            {
                return 0;
            }

            return Math.Max(MinimumSize, (long) Math.Round(dollarsToAllocate / volatility));
        }

        public virtual double MinAnnualizedVolatility(double midprice)
        {
            // For example, a midprice of 100 gives 100 * 0.0025 = 0.25, times the daily scaler.
            var result = midprice * MinVol * DailyAnnualizedScaler;

            return result;
        }

        public virtual double CalcVolatilityAnnualized(OHLCVStream stream, double midprice)
        {
            // Uses the standard deviation of close-to-close returns once more than two exist;
            // otherwise it uses midprice times DefaultVol.
            return (stream.CloseCloseReturns.getLength() > 2 ? 
                stream.CloseCloseReturns.getStdDev() : 
                (midprice * DefaultVol)) * AnnualizedScaler;
        }

        private void SetLastUpdateNanos(long timestamp, string msg)
        {
            _lastUpdateNanos = timestamp;
            _lastUpdateMsg = msg;
        }

        /// <summary>
        /// Writes a SIM_SETTINGS CSV line of nanos, local time, name, lookback, trigger millis,
        /// stop multiplier and parameter, followed by empty trailing fields.
        /// </summary>
        private void LogAgentParameters(IInstrument instrument, Int64 nanos)
        {
            StringBuilder outputLine = new StringBuilder();
            outputLine.Clear();
            outputLine.Append(nanos).Append(",").Append(Time.NanosToLocalString(nanos)).Append(",").
                Append(Name).Append(",").Append(Lookback).Append(",").
                Append(TriggerMillis).Append(",").Append(StopMultiplier).Append(",").
                Append(Parameter).Append(",").
                Append(",").Append(",");
            VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.SIM_SETTINGS,
                                                    instrument,
                                                    outputLine.ToString());
        }
    }
}
