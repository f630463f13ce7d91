/*
 * Runs a pairs-trading agent: it registers its event handlers, reads its settings on start, and
 * opens a price-bar stream and position slots for each configured symbol as that symbol's market
 * opens. Once every symbol has opened it builds one SimpleSpread per configured pair, handing each
 * the shared size and volatility dictionaries and the UpdateTargets callback. A repeating timer
 * closes bars, refreshes volatilities and order sizes, and samples every spread. On each
 * order-book event the spreads may move the target positions, and any change is sent as market
 * orders covering the gap to the expected positions.
 */
using System;
using System.Collections.Generic;
using welvoro.collections.buffers;
using welvoro.collections.utils;
using welvoro.core.com.agent.tools;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.collections.time;

// PairsTrader generates Target Positions and Sends Orders to Match Targets
namespace welvoro.engine.com.agents.pairstrader
{
    public class PairsTrader : AMAgent
    {
        private string _name;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _eventsHandler;
        public double InitialAccountValue { get; private set; }

        // Trader specific
        private int _lookbackPeriods;
        private string _updateTimerName;
        private double _zThreshold;

        // Dict from Instrument to Ordersize
        Dictionary<IInstrument, int> _worksize = new Dictionary<IInstrument, int>();
        // Status of market for whole community
        private MarketStateUtil _marketState = new MarketStateUtil();
        // Dict from Instrument to Volatility
        private Dictionary<IInstrument, double?> _volatility = new Dictionary<IInstrument, double?>();
        // Dict for Position Management - current size
        private Dictionary<IInstrument, long> _expectedPosition;
        // Dict for Position Management - target sizes
        private Dictionary<IInstrument, long> _targetPosition;
        
        /// <summary>
        /// Set by UpdateTargets and cleared after SendOrders, so all target changes from one
        /// order-book event go out as a single batch.
        /// </summary>
        private bool _targetsUpdated;
        private Dictionary<string, IInstrument> _symbolToInst = new Dictionary<string, IInstrument>();
        private Dictionary<IInstrument, OHLCVStream> _ohlcvs = new Dictionary<IInstrument, OHLCVStream>();
        private List<Tuple<string, string>> _agentPairSymbols;
        private List<SimpleSpread> _agentPairs = new List<SimpleSpread>();
        private TimerKeeper _timerKeeper;
        protected List<string> _agentSymbols;
        private int _updateSecs;
        private List<Dictionary<string, int>> _agentActivePairsTargets;
        private Random _random = null;
        private bool _initialized = false;

        private PairsTrader_ExternalConfig _config;

        /// <summary>
        /// Draws a fresh random fraction of the initial account on every read. With a draw of 1.0
        /// the fraction is 0.01 + 0.02 = 0.03, so a 1,000,000 account gives 30,000. The fraction is
        /// capped at 0.8 once the draw's magnitude reaches 39.5. Needs _random to be set, so it can
        /// only be read after the start event.
        /// </summary>
        private double NextAllocationDollars
        {
            get 
            {
                if (InitialAccountValue > 0) { 
                return InitialAccountValue * Math.Min(0.8, 0.01 + 0.02 * Math.Abs(RandomUtils.BoxMullerGaussian(_random))); 
                }
                else    { return 0;}
            }
        }
        private int MinimumSize => 0;
        /// <summary>
        /// The square root of the number of update intervals in a trading year, which turns a
        /// per-interval return deviation into a yearly one.
        /// </summary>
        private double AnnualizedScaler { get; set; }

        public PairsTrader(string name)
        {
            _name = name;
            _updateTimerName = name + "-CheckPrices";
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public AMAgentManager Manager
        {
            get { return _manager; }
            set { _manager = value; }
        }

        public AMAgentEventsHandler EventsHandler
        {
            get { return _eventsHandler; }
            set { _eventsHandler = value; }
        }

        public bool Initialized
        {
            get { return _initialized; }
            set { _initialized = value; }
        }

        /// <summary>
        /// Start handlers run in subscription order, so the random source exists before HandleStart
        /// runs and before the first timer tick reads NextAllocationDollars.
        /// </summary>
        public Boolean init()
        {
            try
            {
                _eventsHandler.OnMarketOpen += HandleInitialMarketOpen;
                _eventsHandler.OnStart += this.HandleStart_RandomObject;
                _eventsHandler.OnStart += this.HandleStart;
                _eventsHandler.OnTimeAndSales += HandleTimeAndSales;
                _eventsHandler.OnOrderBook += HandleOnOrderBook;
                _eventsHandler.OnMarketOrderFailed += HandleMarketOrderFailed;
                _eventsHandler.OnFutureEventList += HandleFutureEvents;
                _eventsHandler.OnTradeOccurred += LogOnTrade;
                _eventsHandler.OnMarketClose += HandleMarketClose;
            }
            catch (Exception e)
            {
                // The exception is printed and then rethrown, so a failed subscription still stops
                // setup.
                Console.WriteLine(e);
                throw;
            }

            return true;
        }

        public void HandleFutureEvents(object sender, FutureEventListArgs e)
        {
            _marketState.Initialize(e);
        }
        
        public void HandleStart_RandomObject(object sender, ConfigEventArgs e)
        {
            // The random source is obtained by the simulation's matching-market id.
            _random = AMRandom.Instance.GetRandomForSim((int) e.Config.MatchingMarketID);
        }

        public void HandleStart(object sender, ConfigEventArgs config)
        {
            var trConfig = config.Config as PairsTrader_ExternalConfig;
            if (trConfig != null)
            {
                _config = trConfig;
                _lookbackPeriods = _config.LookbackPeriods;
                _updateSecs = _config.UpdateInterval;
                AnnualizedScaler = Math.Sqrt(Time.SecondsPerTradingYear / _updateSecs);
                
                // Returns need at least two closes, so a lookback below two would never fill a
                // window.
                if (_lookbackPeriods < 2) { throw new Exception("Lookback period should be > 1"); }

                _agentSymbols = trConfig.AgentSymbols;
                _agentPairSymbols = trConfig.AgentPairs;
                _zThreshold = trConfig.ZThreshold;
                _agentActivePairsTargets = new List<Dictionary<string, int>>();
                _expectedPosition = new Dictionary<IInstrument, long>();
                _targetPosition = new Dictionary<IInstrument, long>();

                _manager.Inventory.InitializeAccount(trConfig.InitialAgentCash, "USD", 1, 1);
                // Recorded once here. All later allocations scale from this starting value, not
                // from the current account value.
                InitialAccountValue = Manager.Inventory.AccountValue;
            }
            else
            {
                throw new Exception("Incorrect Configuration Type");
            }
        }

        public void HandleInitialMarketOpen(object sender, InstrumentEventArgs e)
        {  
            // Only configured symbols are tracked. Removing each one as it opens lets the
            // empty-list check below tell when every symbol has arrived.
            if (_agentSymbols.Contains(e.Instrument.Symbol))
            {
                _ohlcvs.Add(e.Instrument, new OHLCVStream(_lookbackPeriods));
                // This removes the symbol from the list object taken from the configuration.
                _agentSymbols.Remove(e.Instrument.Symbol);
                _volatility.TryAdd(e.Instrument, null);
                _expectedPosition.Add(e.Instrument, 0);
                _targetPosition.Add(e.Instrument, 0);
                _symbolToInst.Add(e.Instrument.Symbol, e.Instrument);
                // Only one timer is made, however many symbols there are. Its ticks drive
                // CloseBars.
                if (_timerKeeper == null)
                {
                    _timerKeeper = new TimerKeeper(_updateTimerName, Time.SecToMillis(_updateSecs), EventsHandler, Manager);
                    _timerKeeper.OnTimerFire += CloseBars;
                }
            }

            // Every symbol in a pair must be among the configured symbols, or the lookups below
            // find no instrument.
            if (_agentSymbols.Count == 0 )
            {
                foreach (Tuple<string, string> symbolPair in _agentPairSymbols)
                {
                    var instA = _symbolToInst[symbolPair.Item1];
                    var instB = _symbolToInst[symbolPair.Item2];
                    // The size and volatility dictionaries are passed by reference, so later
                    // updates made by UpdateVolatilities are seen by every spread.
                    var simpleSpread = new SimpleSpread(instA, instB, _lookbackPeriods, _zThreshold,
                        _worksize, _volatility, UpdateTargets, _manager);
                    _agentPairs.Add(simpleSpread);
                }

                // Unsubscribing means the pairs are built only once, and later market-open events
                // no longer reach this method.
                EventsHandler.OnMarketOpen -= HandleInitialMarketOpen; // No More This Method
            }
        }

        private void HandleMarketClose(object sender, InstrumentEventArgs e)
        {
            // Final Check - Delete all MarketOrders
            IDictionary<string, AMMarketOrder> currMarketOrderDict = _manager.GetActiveMarketOrders();
            foreach (var orderId in currMarketOrderDict.Keys) // Killing  MarketOrders Live
            {
                // A single cancellation that fails throws and stops the close handling before the
                // loggers run.
                if (!_manager.CancelMarketOrder(orderId)) { throw new Exception ("Unable To Cancel Market Order"); }
            } 

            Manager.ProcessBaseLoggers(e.Timestamp);
        }

        /// <summary>
        /// Adds the spread's change in desired holdings to the running targets. When two pairs
        /// share an instrument, their changes add up.
        /// </summary>
        public void UpdateTargets(IInstrument a, int deltaA, IInstrument b, int deltaB)
        {
            _targetPosition[a] += deltaA;
            _targetPosition[b] += deltaB;
            _targetsUpdated = true;
        }
        
        public void HandleOnOrderBook(object sender, OrderBookEventArgs e)
        {
            foreach (var simpleSpread in _agentPairs)
            {
                simpleSpread.HandleOrderBook(sender, e);
            }

            // Orders go out only after every spread has seen the book, so each instrument gets at
            // most one order per event.
            if (_targetsUpdated)
            {
                SendOrders();
                _targetsUpdated = false;
            }
        }

        private void SendOrders()
        {
            foreach (var kvPair in _targetPosition)
            {
                // With a target of 500 and an expected position of -200, the order is for +700.
                var orderSize = kvPair.Value - _expectedPosition[kvPair.Key];
                if (orderSize != 0)
                {
                    _manager.PlaceMarketOrder(kvPair.Key, orderSize, MarketOrderMethod.MARKET, 0);
                    // The expected position moves when the order is placed, not when it fills.
                    // HandleMarketOrderFailed adjusts it back for quantity that did not execute.
                    _expectedPosition[kvPair.Key] += orderSize;
                }
            }
        }

        private void HandleTimeAndSales(object sender, TimeAndSalesEventArgs e)
        {
            // A trade's side becomes +1 for a buy and -1 for anything else. The stream lookup
            // requires the instrument to have been set up at market open.
            _ohlcvs[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size, e.TimeAndSales.Side == SideEnum.BUY? 1: -1);
        }

        public void LogOnTrade(object sender, TradeEventArgs e)
        {
            _manager.ProcessLogForInstrument(e.Timestamp, e.Instrument);
        }

        private void CloseBars(object sender, EventArgs args)
        {
            // Volatilities and sizes are refreshed before the spreads are sampled on each tick.
            UpdateVolatilities();
            UpdateSpreads();
        }

        private void UpdateVolatilities()
        {
            // One allocation is drawn per tick and shared by every instrument in that tick.
            double allocation = NextAllocationDollars;
            foreach (var kvPair in _ohlcvs)
            {
                kvPair.Value.CloseBar();
                // Sizes change only once the return window is full. Until then the volatility
                // stays null, which keeps the spreads idle.
                if (kvPair.Value.CloseCloseReturns.isFull())
                {
                    double volatility = kvPair.Value.CloseCloseReturns.getStdDev();
                    _volatility[kvPair.Key] = volatility;
                    // A flat window has no volatility to size by, so it gets the minimum size.
                    var size = volatility > 0 ? Math.Max(MinimumSize, (int)Math.Round(allocation / (AnnualizedScaler * volatility))) : MinimumSize;
                    // With an allocation of 30,000, a scaler of 100 and a volatility of 0.02, the
                    // size is round(30,000 / 2) = 15,000.
                    _worksize[kvPair.Key] = size;
                }
            }
        }

        private void UpdateSpreads()
        {
            foreach (var simpleSpread in _agentPairs)
            {
                simpleSpread.SampleSpread();
            }
        }

        public void HandleMarketOrderFailed(object sender, MarketOrderEventArgs e)
        {
            // Treating FilledAmount as an unsigned count: for an Amount of -100 with 30 filled,
            // this gives 100 - 30 = 70, and the expected position rises by 70 to undo the part of
            // the sale that did not execute.
            var filled = Math.Sign(e.Order.Amount) * e.Order.Amount - e.Order.FilledAmount;
            _expectedPosition[e.Instrument] += Math.Sign(e.Order.Amount) * -1 * filled;
        }
    }
}
