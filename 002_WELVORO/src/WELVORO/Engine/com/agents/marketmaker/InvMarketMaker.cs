/*
 * Runs a multi-instrument market-making agent that rests several passive price levels on each side
 * around an exponential moving average of the mid-price. Configuration arrives in HandleStart.
 * Each configured symbol then moves from waiting-for-open, to waiting-for-a-two-sided-book at
 * market open, to active once CheckForInitialPrice sees both sides, and back to waiting-for-open
 * at close. Heartbeats feed the mid-price average, and a repeating timer turns OHLCV
 * close-to-close returns into a per-symbol volatility. Order-book events reprice through
 * UpdateAgentPrice and then SetBidsAndAsks, which repaints only the sides whose target tick
 * changed. Quote width grows with volatility and inventory, and at close the work size and
 * parameters can be adjusted.
 */
using welvoro.collections.buffers;
using welvoro.collections.time;
using welvoro.collections.utils;
using welvoro.engine.com.agents.marketmaker;
using welvoro.logging.com.basic;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static welvoro.logging.com.basic.VeryBasicLogger;

namespace welvoro.engine.com.agents.marketmaker
{
    /// <summary>
    /// Per-instrument state is held in dictionaries keyed by IInstrument, while quote targets and
    /// volatility are keyed by symbol string. The IInstrument tables are filled in
    /// CheckForInitialPrice, so handlers that index them act only on instruments that have already
    /// been activated.
    /// </summary>
    public class InvMarketMaker : AMAgent
    {
        /// <summary>
        /// Tolerance for the account-value drop in RecalculateParameters, so a change smaller than
        /// this is not treated as a loss.
        /// </summary>
        static double EPSILON = 0.00000001;
        static double BOOK_EPSILON = 0.0000001;
        /// <summary>
        /// Fraction of the last quoted spread that the mid-price average must move before
        /// HandleOrderBook reprices without a trade.
        /// </summary>
        static double REPRICE_TOLERANCE = 0.33;
        /// <summary>
        /// Scales how far the instrument's own position moves a quote side in UpdateAgentPrice.
        /// </summary>
        static double INST_FACTOR = 0.66;
        /// <summary>
        /// Divisor that damps the portfolio-delta term in UpdateAgentPrice.
        /// </summary>
        static double PORT_FACTOR = 5.0;
        /// <summary>
        /// The end-of-day z-score is clamped to plus or minus this value before work size is
        /// scaled.
        /// </summary>
        static double MAX_WS_ZSCORE = 2.0;
        /// <summary>
        /// Largest fractional change in work size at the clamped z-score: a z of +2 halves the size
        /// and a z of -2 doubles it.
        /// </summary>
        static double MAX_WS_SCALE = 0.5;
        private string _name;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _eventsHandler;
        private long _levels;
        private long _workSize;
        /// <summary>
        /// Configured work size. End-of-day scaling always multiplies this value, not the
        /// previously scaled _workSize, so daily factors do not compound.
        /// </summary>
        private long _baseWorkSize;
        /// <summary>
        /// Both per-side sizes are reset to _workSize on every UpdateAgentPrice call and then used
        /// as the size of each painted level.
        /// </summary>
        private long _askWorkSize;
        private long _bidWorkSize;
        private double _inventoryFactor;
        private double _spreadFactor;
        private int _midPriceLookback;
        public bool RecalcParamsOnLoss { get; private set; }
        public (double, double) RangeSpreadFactor { get; private set; }
        public (long, long) RangePriceVolatilityInterval { get; private set; }
        public (int, int) RangeMidpriceLookback { get; private set; }
        private double _minSpread;
        private bool _isActive;
        private int _updateLookbackPeriods;
        private readonly Dictionary<IInstrument, double> _rangesEMA = new Dictionary<IInstrument, double>();
        private readonly Dictionary<IInstrument, double> _volumesEMA = new Dictionary<IInstrument, double>();
        private Random _random;
        private bool _initialized;
        private readonly Dictionary<IInstrument, OHLCVStream> _ohlcvStreams = new Dictionary<IInstrument, OHLCVStream>();
        private readonly Dictionary<IInstrument, double> _minSpreads = new Dictionary<IInstrument, double>();
        /// <summary>
        /// Timer id for the volatility update, built from the agent name in the constructor.
        /// </summary>
        private string _updatePriceVolatility;
        private readonly Dictionary<IInstrument, double?> _expectedMidPrice = new Dictionary<IInstrument, double?>();
        private double _inventoryPenalty;
        private long _updatePriceVolatilityInterval;
        /// <summary>
        /// Last finite mid-price of the book with this agent's orders removed; the heartbeat
        /// samples it into _midPrices.
        /// </summary>
        private readonly Dictionary<IInstrument, double> _lastMidPriceXOwn = new Dictionary<IInstrument, double>();
        private readonly Dictionary<IInstrument, double> _lastSpreadXOwn = new Dictionary<IInstrument, double>();
        /// <summary>
        /// Distance between the two prices computed last in UpdateAgentPrice. It is seeded with the
        /// configured MinSpread and serves as the base of the repricing threshold.
        /// </summary>
        private readonly Dictionary<IInstrument, double> _lastBASpread = new Dictionary<IInstrument, double>();
        private InvMarketMaker_ExternalConfig _config;
        /// <summary>
        /// Rolling mid-price series whose EMA is the quoting midpoint; its length is the mid-price
        /// lookback in force when the stream was created.
        /// </summary>
        private readonly Dictionary<IInstrument, DoubleStream> _midPrices = new Dictionary<IInstrument, DoubleStream>();
        /// <summary>
        /// Set by a trade and cleared by the next book update, which then reprices.
        /// </summary>
        private readonly Dictionary<IInstrument, bool> _justTraded = new Dictionary<IInstrument, bool>();
        /// <summary>
        /// Mid-price EMA at the last reprice, against which drift is measured.
        /// </summary>
        private readonly Dictionary<IInstrument, double> _lastMidPriceUpdate = new Dictionary<IInstrument, double>();
        /// <summary>
        /// Absolute open-to-last-trade price moves per day, kept over 20 entries here and over 2 in
        /// the short series; comparing the two drives work-size scaling at close.
        /// </summary>
        private readonly Dictionary<IInstrument, DoubleStream> _dailyReturns = new Dictionary<IInstrument, DoubleStream>();
        private readonly Dictionary<IInstrument, DoubleStream> _dailyReturnsShort = new Dictionary<IInstrument, DoubleStream>();
        private readonly Dictionary<IInstrument, double> _openingPrice = new Dictionary<IInstrument, double>();
        private readonly Dictionary<IInstrument, TimeAndSalesEventArgs> _lastTimeAndSales = new Dictionary<IInstrument, TimeAndSalesEventArgs>();
        /// <summary>
        /// Target inside bid and ask in ticks per symbol, set by UpdateAgentPrice. A value of 0
        /// means no target, which makes SetBidsAndAsks pull all quotes.
        /// </summary>
        private readonly Dictionary<string, long> _agentTheoBestBid = new Dictionary<string, long>();
        private readonly Dictionary<string, long> _agentTheoBestAsk = new Dictionary<string, long>();
        /// <summary>
        /// Per-symbol volatility that starts from the configured SymbolsCorrelations values and is
        /// refreshed by UpdateVolatility. It also feeds the hedge ratios, and its entry count
        /// divides the portfolio term.
        /// </summary>
        private Dictionary<string, double> _instrumentVolatility;
        private double _lastAccountValue;
        /// <summary>
        /// Set by any open and cleared by any close, so only the first close after an open runs
        /// RecalculateParameters.
        /// </summary>
        private bool _isOpen;
        private long _millisInDay = Time.SecToMillis(23400); // 6.5 hours
        private bool _scaleWorkSize;
        /// <summary>
        /// Volatility floor per symbol, copied from the same configured values as the starting
        /// volatility.
        /// </summary>
        private Dictionary<string, double> _instrumentMinVolatility = new Dictionary<string, double>();
        /// <summary>
        /// Last painted target ticks per instrument. A value of 0 forces the next nonzero target to
        /// be painted and disables the sweep adjustment in PaintBids and PaintAsks.
        /// </summary>
        private readonly Dictionary<IInstrument, long> _lastTargetBestBid = new Dictionary<IInstrument, long>();
        private readonly Dictionary<IInstrument, long> _lastTargetBestAsk = new Dictionary<IInstrument, long>();

        /// <summary>
        /// The symbol lifecycle runs from waiting-for-open, to waiting for a two-sided book, to
        /// active, and back to waiting-for-open at close.
        /// </summary>
        private readonly Dictionary<string, IInstrument> _ActiveInstruments = new Dictionary<string, IInstrument>();
        private readonly List<string> _InstrumentsWaitingForOpen = new List<string>();
        private readonly List<string> _InstrumentsWaitingForActiveBook = new List<string>();

        #region Generic Agent Setup
        /// <summary>
        /// The timer id is derived from the name, so agents with different names schedule distinct
        /// volatility timers.
        /// </summary>
        public InvMarketMaker(string name)
        {
            _name = name;
            _updatePriceVolatility = name + "-UpdateVolatility";
        }

        public string Name { get { return _name; } set { _name = value; } }

        public AMAgentManager Manager { get { return _manager; } set { _manager = value; } }

        public AMAgentEventsHandler EventsHandler { get { return _eventsHandler; } set { _eventsHandler = value; } }

        public bool Initialized { get { return _initialized; } set { _initialized = value; } }

        /// <summary>
        /// Subscribes the fixed handlers. The two OnStart handlers are added in this order, so
        /// configuration is read before the random source is created. A subscription failure is
        /// printed and rethrown.
        /// </summary>
        public bool init()
        {
            try
            {
                _eventsHandler.OnMarketOpen += HandleMarketOpen;
                _eventsHandler.OnMarketClose += HandleMarketClose;
                _eventsHandler.OnHeartbeat += HandleHeartbeat;
                _eventsHandler.OnStart += HandleStart;
                _eventsHandler.OnStart += HandleStart_RandomObject;
                _eventsHandler.OnTimerEvent += HandleTimerEvent;
                _eventsHandler.OnTradeOccurred += HandleTradeOccurred;
                _eventsHandler.OnOrderBook += HandleOrderBook;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Takes a random source from AMRandom keyed by the matching market id; it is used for the
        /// first timer offset and for parameter redraws.
        /// </summary>
        public void HandleStart_RandomObject(object sender, ConfigEventArgs e)
        {
            _random = AMRandom.Instance.GetRandomForSim((int)e.Config.MatchingMarketID);
        }

        /// <summary>
        /// Samples every instrument that has ever had a mid recorded, but only while at least one
        /// instrument is active.
        /// </summary>
        public void HandleHeartbeat(object sender, TimestampedEventArgs e)
        {
            if (!_isActive) return;
            foreach (var (key, _) in _lastMidPriceXOwn)
            {
                AddMidpriceAndMinSpread(key);
            }
        }

        /// <summary>
        /// A zero mid is skipped, so it never enters the average. The minimum spread is one basis
        /// point of the mid-price EMA, floored at 0.01: an EMA of 250 gives 0.025, while an EMA of
        /// 50 gives 0.005 and so becomes 0.01.
        /// </summary>
        private void AddMidpriceAndMinSpread(IInstrument inst)
        {
            double mid = _lastMidPriceXOwn[inst];
            if (mid != 0)
            {
                _midPrices[inst].Add(mid);
                _minSpreads[inst] = Math.Max(0.01, _midPrices[inst].getEMA() * 0.0001);
            }
        }

        public void HandleFutureEvent(object sender, FutureEventListArgs e)
        {

        }

        /// <summary>
        /// Only flags the trade for active symbols; the repricing itself waits for the next
        /// order-book event.
        /// </summary>
        public void HandleTradeOccurred(object sender, TradeEventArgs e)
        {
            if (_ActiveInstruments.Keys.Contains(e.Instrument.Symbol))
            {
                _justTraded[e.Instrument] = true;
                _manager.ProcessLogForInstrument(e.Timestamp, e.Instrument);
            }
        }

        /// <summary>
        /// Reprices on a book update either after a trade or after enough drift in the mid-price
        /// average, and skips updates while orders are pending or while either side of the book is
        /// empty.
        /// </summary>
        public void HandleOrderBook(object sender, OrderBookEventArgs e)
        {
            if (!_ActiveInstruments.ContainsKey(e.Instrument.Symbol))
            {
                return;
            }
            // wait until we receive our order status update
            if (_manager.HasPendingOrders(e.Instrument))
            {
                return;
            }
            // Prices come from the book with this agent's orders removed, so its own quotes do not
            // feed back into the midpoint.
            AMOrderBook oBXOwnOrders = _manager.GetOrderBookXOwnOrders(e.Instrument);
            if (!oBXOwnOrders.HasBothSides())
            {
                return;
            }
            double mid = oBXOwnOrders.Midprice;
            // A non-finite mid leaves the previous value in place.
            if (double.IsFinite(mid))
            {
                _lastMidPriceXOwn[e.Instrument] = mid;
            }
            // The EMA is fed by heartbeat samples, so the drift test compares the average since
            // the last reprice, not the raw mid.
            double currentEMAPrice = _midPrices[e.Instrument].getEMA();
            // A trade since the last book update forces a reprice of both sides regardless of
            // drift.
            if (_justTraded[e.Instrument])
            {
                _justTraded[e.Instrument] = false;
                _lastMidPriceUpdate[e.Instrument] = currentEMAPrice;
                UpdateAgentPrice(e.Instrument, e.Timestamp, oBXOwnOrders, "trade");
                SetBidsAndAsks(e.Instrument, 0);
            }
            else if (Math.Abs(_lastMidPriceUpdate[e.Instrument] - currentEMAPrice) >= _lastBASpread[e.Instrument] * REPRICE_TOLERANCE)
            {
                // Reached when the EMA has moved by at least a third of the last quoted spread;
                // with a spread of 0.05 the threshold is 0.0165.
                _lastMidPriceUpdate[e.Instrument] = currentEMAPrice;
                UpdateAgentPrice(e.Instrument, e.Timestamp, oBXOwnOrders, "orderbook");
                SetBidsAndAsks(e.Instrument, 0);
            }
        }

        /// <summary>
        /// Throws unless the config is an InvMarketMaker_ExternalConfig. Each key of
        /// SymbolsCorrelations becomes a tradable symbol waiting for open, with zero quote targets.
        /// Its value serves both as the starting volatility and as the volatility floor.
        /// </summary>
        public void HandleStart(object sender, ConfigEventArgs config)
        {
            var exConfig = config.Config as InvMarketMaker_ExternalConfig;
            if (exConfig != null)
            {
                _config = exConfig;

                RecalcParamsOnLoss = _config.RecalcParamsOnLoss;
                _spreadFactor = _config.SpreadFactor;
                RangeSpreadFactor = _config.RangeSpreadFactor;
                _scaleWorkSize = _config.ScaleWorkSize;
                _workSize = _config.WorkSize;
                _baseWorkSize = _config.WorkSize;
                _levels = _config.Levels;
                _inventoryFactor = _config.InventoryFactor;
                _minSpread = _config.MinSpread;
                _inventoryPenalty = _config.InventoryPenalty;
                _midPriceLookback = _config.MidPriceLookback;
                foreach (var symbol in _config.SymbolsCorrelations.Keys)
                {
                    _InstrumentsWaitingForOpen.Add(symbol);
                    _agentTheoBestAsk.Add(symbol, 0L);
                    _agentTheoBestBid.Add(symbol, 0L);
                }

                _manager.Inventory.InitializeAccount(exConfig.InitialAgentCash, "USD");
                _instrumentMinVolatility = new Dictionary<string, double>(_config.SymbolsCorrelations);
                _instrumentVolatility = new Dictionary<string, double>(_config.SymbolsCorrelations);
                // UpdateSecs becomes the timer period in milliseconds, which is also the bar
                // length used in volatility scaling.
                _updatePriceVolatilityInterval = Time.SecToMillis(_config.UpdateSecs);
                RangePriceVolatilityInterval = _config.RangeUpdateSecs;
                RangeMidpriceLookback = _config.RangeMidpriceLookback;
                _updateLookbackPeriods = _config.LookbackPeriods;
            }
            else
            {
                throw new Exception("Incorrect Configuration Type");
            }
        }

        /// <summary>
        /// Only configured symbols that are waiting for open advance, but _isOpen is set for any
        /// open event.
        /// </summary>
        public void HandleMarketOpen(object sender, InstrumentEventArgs e)
        {
            if (_InstrumentsWaitingForOpen.Contains(e.Instrument.Symbol))
            {
                InstrumentOpen(e);
                _InstrumentsWaitingForActiveBook.Add(e.Instrument.Symbol);
                _InstrumentsWaitingForOpen.Remove(e.Instrument.Symbol);
                // Zeroing the last targets makes the day's first quotes paint in full.
                _lastTargetBestBid[e.Instrument] = 0L;
                _lastTargetBestAsk[e.Instrument] = 0L;
            }

            _isOpen = true;
            _manager.ProcessBaseLoggers(e.Timestamp);
        }

        /// <summary>
        /// Hooks the per-instrument handlers. TryAdd keeps an existing OHLCV stream, so bars from
        /// earlier days carry over.
        /// </summary>
        private void InstrumentOpen(InstrumentEventArgs e)
        {
            _eventsHandler.OnOrderBook += CheckForInitialPrice;
            _eventsHandler.OnTimeAndSales += HandleTimeAndSales;
            _ohlcvStreams.TryAdd(e.Instrument, new OHLCVStream(_updateLookbackPeriods));
        }

        /// <summary>
        /// Each print goes into the current OHLCV bar with +1 for the buy side and -1 otherwise,
        /// and is kept as the last print for the close-of-day return.
        /// </summary>
        public void HandleTimeAndSales(object sender, TimeAndSalesEventArgs e)
        {
            _ohlcvStreams[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size, (e.TimeAndSales.Side == SideEnum.BUY) ? 1 : -1);
            _lastTimeAndSales[e.Instrument] = e;
        }

        /// <summary>
        /// CheckForInitialPrice
        /// 
        /// This function adds the instrument to the dictionaries indexed by instrument for our behaviors.
        /// </summary>
        public void CheckForInitialPrice(object sender, OrderBookEventArgs e)
        {
            // filter out OB where there is no bid and no ask
            if (_InstrumentsWaitingForActiveBook.Contains(e.Instrument.Symbol) && e.OrderBook.HasBothSides())
            {
                // TryAdd leaves most per-instrument state from earlier days in place. The trade
                // flag, the last reprice EMA and the opening price are reset, and the current mid
                // is appended to any existing mid-price stream.
                _ActiveInstruments[e.Instrument.Symbol] = e.Instrument;
                _InstrumentsWaitingForActiveBook.Remove(e.Instrument.Symbol);
                _lastMidPriceXOwn.TryAdd(e.Instrument, e.OrderBook.Midprice);
                _lastSpreadXOwn.TryAdd(e.Instrument, e.OrderBook.BidAskSpread);
                _lastBASpread.TryAdd(e.Instrument, _minSpread);
                _expectedMidPrice.TryAdd(e.Instrument, null);
                _volumesEMA.TryAdd(e.Instrument, 0.0);
                _rangesEMA.TryAdd(e.Instrument, 0.0);
                _minSpreads.TryAdd(e.Instrument, 0.01);
                _dailyReturns.TryAdd(e.Instrument, new DoubleStream(20));
                _dailyReturnsShort.TryAdd(e.Instrument, new DoubleStream(2));
                _justTraded[e.Instrument] = false;
                // A reopened instrument keeps its mid-price stream at its original length; only a
                // newly created stream uses the current _midPriceLookback.
                if (_midPrices.TryGetValue(e.Instrument, out var stream))
                {
                    stream.Add(e.OrderBook.Midprice);
                }
                else
                {
                    _midPrices.Add(e.Instrument, new DoubleStream(_midPriceLookback) { e.OrderBook.Midprice });
                }

                _lastMidPriceUpdate[e.Instrument] = _midPrices[e.Instrument].getEMA();
                // The opening price is the day's first two-sided mid, against which the day return
                // is measured at close.
                _openingPrice[e.Instrument] = e.OrderBook.Midprice;
                PlaceInitialQuotes(e.Instrument, e.Timestamp);
                // Only the first instrument to become active starts the volatility timer; the
                // timer starts again only after all instruments have closed.
                if (!_isActive)
                {
                    ActivateMarketMaker(e);
                    _isActive = true;
                }
            }

            // This is checked on every call, so the handler detaches once no opened instrument is
            // still waiting for a two-sided book.
            if (_InstrumentsWaitingForActiveBook.Count == 0)
            {
                _eventsHandler.OnOrderBook -= CheckForInitialPrice;
            }
        }

        /// <summary>
        /// The first timer fires after a random delay from 1 up to the update interval in
        /// milliseconds, because NextDouble is below 1 and the cast truncates.
        /// </summary>
        private void ActivateMarketMaker(OrderBookEventArgs e)
        {
            long nextInterval = 1 + (long)(_random.NextDouble() * _updatePriceVolatilityInterval);
            _manager.ScheduleTimerEvent(_updatePriceVolatility, nextInterval);
        }

        /// <summary>
        /// Quotes one instrument right away from the book without own orders, using the same path
        /// as a reprice.
        /// </summary>
        private void PlaceInitialQuotes(IInstrument instrument, long timestamp)
        {
            AMOrderBook oBXOwn = _manager.GetOrderBookXOwnOrders(instrument);
            UpdateAgentPrice(instrument, timestamp, oBXOwn, "open");
            SetBidsAndAsks(instrument, 0);
        }

        /// <summary>
        /// Compares the account value with the value stored at the previous call. On a loss larger
        /// than EPSILON it draws the spread factor, update interval and mid-price lookback
        /// uniformly from their ranges and logs them; with a range of (1, 3) and a draw of 0.25,
        /// the new factor is 1.5. The stored value is refreshed on every call.
        /// </summary>
        private void RecalculateParameters(InstrumentEventArgs e)
        {
            if (Manager.Inventory.AccountValue - _lastAccountValue < -EPSILON)
            {
                // we lost some $

                // randomize state
                _spreadFactor = RangeSpreadFactor.Item1 + _random.NextDouble() * (RangeSpreadFactor.Item2 - RangeSpreadFactor.Item1);

                // The interval is drawn in seconds, rounded and converted to milliseconds; it
                // takes effect at the next reschedule.
                _updatePriceVolatilityInterval = Time.SecToMillis((long)Math.Round(RangePriceVolatilityInterval.Item1 + _random.NextDouble() * (RangePriceVolatilityInterval.Item2 - RangePriceVolatilityInterval.Item1)));

                // A new lookback affects only mid-price streams created after this point.
                _midPriceLookback = (int)Math.Round(RangeMidpriceLookback.Item1 + _random.NextDouble() * (RangeMidpriceLookback.Item2 - RangeMidpriceLookback.Item1));

                LogAgentParameters(e.Instrument, e.Timestamp);
            }

            _lastAccountValue = Manager.Inventory.AccountValue;
        }

        /// <summary>
        /// Called whenever market closes. Performs routine end of day tasks.
        /// </summary>
        public void HandleMarketClose(object sender, InstrumentEventArgs e)
        {
            // For an active symbol, all resting quotes are pulled and the symbol returns to
            // waiting for the next open.
            if (_ActiveInstruments.Keys.Contains(e.Instrument.Symbol))
            {
                var inst = e.Instrument;
                var passiveOrders = _manager.GetPassiveOrders(inst);
                passiveOrders.ClearBids();
                passiveOrders.ClearAsks();
                _ActiveInstruments.Remove(e.Instrument.Symbol);
                _InstrumentsWaitingForOpen.Add(e.Instrument.Symbol);
                _justTraded[e.Instrument] = false;
                // This uses the day's last time-and-sales print for the instrument, which is
                // consumed here. If none arrived, no day return is recorded.
                if (_lastTimeAndSales.Remove(e.Instrument, out var lastTrade))
                {
                    var dayReturn = Math.Abs(lastTrade.TimeAndSales.Price - _openingPrice[e.Instrument]);
                    _dailyReturns[e.Instrument].Add(dayReturn);
                    _dailyReturnsShort[e.Instrument].Add(dayReturn);
                }
                // Scaling needs more than three day returns. A positive z shrinks the size
                // linearly and a negative z grows it by the reciprocal: z = 1 gives 0.75 and z =
                // -1 gives 1/0.75, about 1.33, so a base of 100 becomes 75 or 133.
                if (_scaleWorkSize && _dailyReturns[e.Instrument].getLength() > 3)
                {
                    var z = _dailyReturns[e.Instrument].getZscore(_dailyReturnsShort[e.Instrument].getEMA());
                    z = Math.Max(-MAX_WS_ZSCORE, z);
                    z = Math.Min(MAX_WS_ZSCORE, z);
                    double res = 1.0;
                    if (z < 0)
                    {
                        res = 1.0 - MAX_WS_SCALE * Math.Abs(z) / MAX_WS_ZSCORE;
                        res = 1.0 / res;
                    }
                    else if (z > 0)
                    {
                        res = 1.0 - MAX_WS_SCALE * z / MAX_WS_ZSCORE;
                    }
                    _workSize = (long)Math.Round(_baseWorkSize * res);
                }
            }

            // Runs only on the first close after an open, because _isOpen is cleared below.
            if (_isOpen && RecalcParamsOnLoss)
            {
                RecalculateParameters(e);
            }

            // With no active instrument left, the volatility timer stops, and the next first
            // activation restarts it.
            if (_ActiveInstruments.Count == 0)
            {
                _manager.CancelTimerEvent(_updatePriceVolatility);
                _isActive = false;
            }

            _isOpen = false;
            _manager.ProcessBaseLoggers(e.Timestamp);
        }

        /// <summary>
        /// Reschedules itself only while some instrument is active and the first active
        /// instrument's market is available; otherwise the timer chain ends until
        /// ActivateMarketMaker runs again.
        /// </summary>
        public void HandleTimerEvent(object sender, TimerEventArgs e)
        {
            if (e.TimerId.Equals(_updatePriceVolatility))
            {
                if (_ActiveInstruments.Count > 0 && _manager.IsMarketAvailableForTrading(_ActiveInstruments.Values.First()))
                {
                    UpdateVolatility(e);
                    _manager.ScheduleTimerEvent(_updatePriceVolatility, _updatePriceVolatilityInterval);
                }
            }
        }

        /// <summary>
        /// Closes the current bar for each active instrument and scales the close-to-close return
        /// standard deviation by the square root of bars per 6.5-hour day. The bar count uses
        /// integer division: a 60,000 ms interval gives 390 bars and a factor near 19.75, while
        /// 7,000 ms gives 3342 rather than 3342.86. With two or fewer returns the estimate is 0, so
        /// the floor applies.
        /// </summary>
        public void UpdateVolatility(TimerEventArgs e)
        {
            foreach (IInstrument inst in _ActiveInstruments.Values)
            {
                String sym = inst.Symbol;
                _ohlcvStreams[inst].CloseBar();
                double volatilityConstant = Math.Sqrt((double)(_millisInDay / _updatePriceVolatilityInterval));
                double volatility = (_ohlcvStreams[inst].CloseCloseReturns.Count() > 2 ? _ohlcvStreams[inst].CloseCloseReturns.getStdDev() * volatilityConstant : 0);
                _instrumentVolatility[sym] = (volatility > _instrumentMinVolatility[sym]) ? volatility : _instrumentMinVolatility[sym];
            }
        }

        /// <summary>
        /// Builds target ticks for one instrument. The spread is the spread factor times volatility
        /// plus the minimum spread, centred on the mid-price EMA, and each side's adjustment is
        /// floored at zero by Math.Max. With factor 2, volatility 0.02, minimum spread 0.01, an EMA
        /// of 100 and no adjustment, the spread is 0.05 and the prices are 100.025 and 99.975.
        /// </summary>
        private void UpdateAgentPrice(IInstrument instrument, long timestamp, AMOrderBook oBXOwn, string source)
        {
            // can't compute anything if we have no quotes
            if (!oBXOwn.HasBothSides())
            {
                // Zero targets make SetBidsAndAsks pull both sides.
                _agentTheoBestBid[instrument.Symbol] = 0L;
                _agentTheoBestAsk[instrument.Symbol] = 0L;
                return;
            }

            var position = _manager.GetPosition(instrument);
            var portfolioDelta = CalcPortfolioDelta(instrument);
            double volatilityValue = _instrumentVolatility[instrument.Symbol];
            double spreadValue = _minSpreads[instrument];

            double spread = CalculateSpread(_spreadFactor, volatilityValue, spreadValue);

            double midpoint = _midPrices[instrument].getEMA();
            double bidFactor = 0.0;
            double askFactor = 0.0;

            // Both sides start from the current work size, which may have been scaled at the last
            // close.
            _bidWorkSize = _workSize;
            _askWorkSize = _workSize;

            // The position term is position size over work size times the minimum spread, so a
            // position of one work size moves a side by 0.66 of the minimum spread.
            if (position.isShort())
            {
                bidFactor -= spreadValue * position.PositionSize * INST_FACTOR / _askWorkSize;
            }
            if (position.isLong())
            {
                askFactor += spreadValue * position.PositionSize * INST_FACTOR / _bidWorkSize;
            }

            // Portfolio terms are also divided by PORT_FACTOR and by the number of configured
            // symbols.
            if (portfolioDelta < 0)
            {
                askFactor += spreadValue * portfolioDelta / PORT_FACTOR / (_bidWorkSize * _instrumentVolatility.Count);
            }

            if (portfolioDelta > 0)
            {
                bidFactor -= spreadValue * portfolioDelta / PORT_FACTOR / (_askWorkSize * _instrumentVolatility.Count);
            }

            // The value held in bid lies above the midpoint and is converted into the ask ticks;
            // the value held in ask lies below and becomes the bid ticks.
            double bid = midpoint + (spread * 0.5 + Math.Max(-spread * 0.0, bidFactor));
            double ask = midpoint - (spread * 0.5 + Math.Max(-spread * 0.0, askFactor));
            // Stored as the full distance between the two prices, for use in the repricing
            // threshold.
            _lastBASpread[instrument] = bid - ask;
            // ceiling/floor to account for FP error on equality
            var askTicks = instrument.ConvertPriceToTicksCeil(bid);
            var bidTicks = instrument.ConvertPriceToTicksFloor(ask);

            _agentTheoBestBid[instrument.Symbol] = bidTicks;
            _agentTheoBestAsk[instrument.Symbol] = askTicks;

            // Throws when the upper price is above 5000 or the lower price is below zero.
            if (bid > 5000.0 || ask < 0.0)
            {
                // price is outside range, error
                throw new Exception(
                    $"{instrument.Symbol} MarketMaker Best Ask and Best Bid is outside range {askTicks} , {bidTicks} at {Time.NanosToLocalString(timestamp)}\n");
            }
        }

        /// <summary>
        /// Sets an expected mid only when the agent's ask is below the book's best ask or its bid
        /// is above the best bid, using the improved sides; otherwise the value stays null. With a
        /// book of 100.00/100.10 and an agent ask of 100.06, the result is (100.06 + 100.00) / 2 =
        /// 100.03 after tick conversion.
        /// </summary>
        private void UpdateExpectedMidPrice(IInstrument instrument, double agentBestAskPrice, double agentBestBidPrice, AMOrderBook oBXOwn)
        {
            double bestAsk = oBXOwn.BestAsk.Price;
            double bestBid = oBXOwn.BestBid.Price;
            bool bestBidChanged = false;
            bool bestAskChanged = false;
            _expectedMidPrice[instrument] = null;
            if (agentBestAskPrice < bestAsk)
            {
                bestAsk = agentBestAskPrice;
                bestAskChanged = true;
            }

            if (agentBestBidPrice > bestBid)
            {
                bestBid = agentBestBidPrice;
                bestBidChanged = true;
            }

            if (bestAskChanged || bestBidChanged)
            {
                _expectedMidPrice[instrument] =
                    instrument.TickSize * (instrument.ConvertPriceToTicks(bestAsk) + instrument.ConvertPriceToTicks(bestBid)) / 2.0;
            }
        }

        /// <summary>
        /// Linear in volatility: a factor of 2, volatility of 0.02 and base of 0.01 give 0.05.
        /// </summary>
        private double CalculateSpread(
            double spreadFactor,
            double volatility,
            double baseSpread
        )
        {
            return spreadFactor * volatility + baseSpread;
        }

        /// <summary>
        /// Adds a volatility-weighted portfolio term to a direct inventory penalty. Gamma 0.1,
        /// volatility 0.2 and combined inventory 100 give -2; inventory 50 with a penalty of 0.01
        /// gives -0.5; the total is -2.5.
        /// </summary>
        private double CalculateBias(double gamma, double volatility, double combinedInventory, double inventory, double inventoryPenalty)
        {
            var portfolioBias = -gamma * volatility * combinedInventory;
            var penalty = -inventory * inventoryPenalty;
            return portfolioBias + penalty;
        }

        /// <summary>
        /// Sums every active position weighted by its volatility relative to the current
        /// instrument, including the current one at factor 1. For example, 100 shares of a symbol
        /// twice as volatile adds 200. Each term is truncated toward zero by the cast.
        /// </summary>
        private long CalcPortfolioDelta(IInstrument currentInstrument)
        {
            long sum = 0;
            foreach (var sec in _ActiveInstruments.Values)
            {
                var factor = GetHedgeFactor(sec.Symbol, currentInstrument.Symbol);
                var posSize = _manager.GetPosition(sec).PositionSize;
                sum += (long)(factor * posSize);
            }

            return sum;
        }

        /// <summary>
        /// Ratio of the symbol's volatility to the reference symbol's volatility.
        /// </summary>
        private double GetHedgeFactor(string symbol, string referenceSymbol)
        {
            return _instrumentVolatility[symbol] / _instrumentVolatility[referenceSymbol];
        }

        /// <summary>
        /// A positive setSide touches only bids, a negative one only asks, and 0 both. A side is
        /// repainted only when its target differs from the last painted target, and a zero target
        /// on either side pulls all quotes and resets the last targets.
        /// </summary>
        private void SetBidsAndAsks(IInstrument instrument, int setSide)
        {
            var passiveOrders = _manager.GetPassiveOrders(instrument);

            if (_agentTheoBestBid[instrument.Symbol] > 0L & _agentTheoBestAsk[instrument.Symbol] > 0L)
            {
                if (setSide >= 0 && _agentTheoBestBid[instrument.Symbol] != _lastTargetBestBid[instrument])
                {
                    PaintBids(instrument, _agentTheoBestBid[instrument.Symbol], passiveOrders, _levels, _bidWorkSize);
                }

                if (setSide <= 0 && _agentTheoBestAsk[instrument.Symbol] != _lastTargetBestAsk[instrument])
                {
                    PaintAsks(instrument, _agentTheoBestAsk[instrument.Symbol], passiveOrders, _levels, _askWorkSize);
                }
            }
            else
            {
                passiveOrders.ClearBids();
                passiveOrders.ClearAsks();
                _lastTargetBestBid[instrument] = 0L;
                _lastTargetBestAsk[instrument] = 0L;
            }
        }

        /// <summary>
        /// Removes bids above the new target, sets levels one tick apart going down, then removes
        /// everything below the lowest level.
        /// </summary>
        private void PaintBids(IInstrument inst, long newBestBid, AMPassiveOrders currentPassive, long levels, long size)
        {
            var priceLastSweep = currentPassive.GetInsideBidTicks();
            currentPassive.RemoveBidHigherThan(newBestBid);
            var startingBid = newBestBid;
            // When the target drops but resting bids already sit below it, painting starts from
            // the current inside bid. For example, with a last target of 10005, a new target of
            // 10000, an inside bid of 9998 and 3 levels, 9997 and 9996 are set and bids at 9995
            // and below are removed.
            if (_lastTargetBestBid[inst] != 0L && priceLastSweep != 0L && newBestBid < _lastTargetBestBid[inst] &&
                priceLastSweep < newBestBid)
            {
                startingBid = priceLastSweep;
            }

            for (int i = 0; i < levels; i++)
            {
                // Skipping the top level when it equals the existing inside bid leaves that
                // resting order as it is instead of setting it again.
                if (i != 0 || startingBid != priceLastSweep) currentPassive.SetBid(startingBid, size);
                startingBid--;
            }

            // After the loop, startingBid is one tick below the lowest level, so this removes the
            // deeper bids.
            currentPassive.RemoveBidAndLower(startingBid);
            _lastTargetBestBid[inst] = newBestBid;
        }

        /// <summary>
        /// Mirrors PaintBids upward: removes asks below the new target, sets levels one tick apart
        /// going up, and starts from the current inside ask when the target rose but resting asks
        /// already sit above it.
        /// </summary>
        private void PaintAsks(IInstrument inst, long newBestAsk, AMPassiveOrders currentPassive, long levels, long size)
        {
            var priceLastSweep = currentPassive.GetInsideAskTicks();
            currentPassive.RemoveAskLowerThan(newBestAsk);
            var startingAsk = newBestAsk;
            if (_lastTargetBestAsk[inst] != 0L && priceLastSweep != 0L && newBestAsk > _lastTargetBestAsk[inst] &&
                priceLastSweep > newBestAsk)
            {
                startingAsk = priceLastSweep;
            }

            for (int i = 0; i < levels; i++)
            {
                // As for bids, an existing inside ask equal to the top level is not set again.
                if (i != 0 || startingAsk != priceLastSweep) currentPassive.SetAsk(startingAsk, size);
                startingAsk++;
            }

            // Removes asks from one tick above the highest level upward.
            currentPassive.RemoveAskAndHigher(startingAsk);
            _lastTargetBestAsk[inst] = newBestAsk;
        }

        #endregion

        #region Functions Used for Logging

        /// <summary>
        /// Writes a comma-separated row of the timestamp, its local time, the name, four empty
        /// fields, the spread factor, the update interval and the lookback, and queues it as
        /// AGENT_PARAM.
        /// </summary>
        private void LogAgentParameters(IInstrument instrument, long nanos)
        {
            var sb = new StringBuilder();
            sb.Clear();
            sb.Append(nanos)
                .Append(",")
                .Append(Time.NanosToLocalString(nanos))
                .Append(",")
                .Append(Name)
                .Append(",")
                .Append(",")
                .Append(",")
                .Append(",")
                .Append(",")
                .Append(_spreadFactor)
                .Append(",")
                .Append(_updatePriceVolatilityInterval)
                .Append(",")
                .Append(_midPriceLookback);
            Instance.EnqueueMessage(VBLEntryType.AGENT_PARAM, instrument, sb.ToString());
        }

        /// <summary>
        /// Formats its twelve arguments after the instrument as one comma-separated row in
        /// parameter order and queues it as AGENT_STATE for that instrument.
        /// </summary>
        private void LogMarketMakerState(
                IInstrument instrument,
                string name,
                long nanos,
                string dateTimeString,
                double bestBid,
                double bestAsk,
                long inventory,
                double bestBidXOwn,
                double bestAskXOwn,
                double combinedInventory,
                double vol,
                string source,
                bool avoidCross)
        {
            var sb = new StringBuilder();
            sb.Clear();
            sb.Append(name)
                .Append(",")
                .Append(nanos)
                .Append(",")
                .Append(dateTimeString)
                .Append(",")
                .Append(bestBid)
                .Append(",")
                .Append(bestAsk)
                .Append(",")
                .Append(inventory)
                .Append(",")
                .Append(bestBidXOwn)
                .Append(",")
                .Append(bestAskXOwn)
                .Append(",")
                .Append(combinedInventory)
                .Append(",")
                .Append(vol)
                .Append(",")
                .Append(source)
                .Append(",")
                .Append(avoidCross);
            Instance.EnqueueMessage(VBLEntryType.AGENT_STATE, instrument, sb.ToString());
        }

        #endregion
    }
}
