/*
 * Generates breakout entries. Trades go into per-instrument bar streams, a shared timer closes the
 * bars, and a per-instrument signaler compares each closed bar with the previous one against a
 * threshold scaled by the bar range. Registration happens on market open for instruments already
 * in _expectedPosition, and the timer is created with the first of them. In flat-on-close mode,
 * the start handler also hooks market open and close so that each detector's previous bar is
 * cleared at the close; the first bar after a close is then not compared with the last bar before
 * it. CloseBars turns a one-sided signal into a bracketed IntradayTarget, unless an entry has
 * already triggered.
 */
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.tools;
using welvoro.model.api.com.events;
using welvoro.collections.containers;
using welvoro.collections.buffers;
using welvoro.collections.time;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.agents.intraday.momentum;

public class BreakoutTrend : IntradayAgent
{
    private string? _timerName;
    private TimerKeeper? _timerKeeper;
    
    /// <summary>
    /// Records whether an open has been seen since the last reset, so that only the first of
    /// several close events resets the detectors.
    /// </summary>
    private bool _opened = false;
    
    private Dictionary<IInstrument, OHLCVStream> _ohlcvs = new Dictionary<IInstrument, OHLCVStream>();
    private Dictionary<IInstrument, Signaler> _signalers = new Dictionary<IInstrument, Signaler>();

    public BreakoutTrend(string name) : base(name){
        _timerName = "SignalTimer_" + name;
    }
    
    public override bool init()
    {
        base.init();

        EventsHandler.OnMarketOpen += HandleFirstMarketOpen;
        EventsHandler.OnTimeAndSales += HandleTimeAndSales;
        
        EventsHandler.OnStart += HandleStart;
        
        return true;
    }
    
    private void HandleStart(object? sender, ConfigEventArgs e){
        if (this.GetFlatOnClose){
            // These handlers are attached only in flat-on-close mode; without them, _lastBar
            // carries across closes.
            EventsHandler.OnMarketOpen += HandleMarketOpenRsi;
            EventsHandler.OnMarketClose += HandleMarketCloseRsi;
            this.AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / this.TriggerMillis);
        }
        else this.AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / Time.MillisPerTradingDay);
    }
    
    /// <summary>
    /// The stream is only looked up and passed to the base sizing in flat-on-close mode. Looking up
    /// an unregistered instrument throws KeyNotFoundException.
    /// </summary>
    public override long CalcTargetSize(IInstrument inst, OHLCVStream? stream = null)
    {
        if (!GetFlatOnClose){
            return base.CalcTargetSize(inst);
        }

        if (stream == null){
            stream = _ohlcvs[inst];
        }

        return base.CalcTargetSize(inst, stream);
    }

    private void HandleFirstMarketOpen(object? sender, InstrumentEventArgs e){ // This event is to assign OHLCVStream instances to each instrument due to parameter required
        if (_expectedPosition.ContainsKey(e.Instrument) && !_ohlcvs.ContainsKey(e.Instrument)){
            OHLCVStream stream = new OHLCVStream(this.Lookback);
            
            _ohlcvs.Add(e.Instrument, stream);
            _signalers.Add(e.Instrument, new Signaler(stream: stream, agent: this));

            // A single timer serves all instruments and is created with the first registered one.
            if (this._timerKeeper == null){
                this._timerKeeper = new TimerKeeper(this._timerName, TriggerMillis, this.EventsHandler, this.Manager);
                this._timerKeeper.OnTimerFire += CloseBars;
            }
        }

        // Once _agentSymbols is empty, this handler detaches itself and later opens register
        // nothing.
        if (this._agentSymbols.Count == 0) EventsHandler.OnMarketOpen -= HandleFirstMarketOpen;
    }
    
    private void HandleMarketOpenRsi(object? sender, InstrumentEventArgs e){
        // Repeated open events only arm the flag; they do not touch the detectors.
        if (!_opened){
            _opened = true;
        }
    }
    
    private void HandleMarketCloseRsi(object? sender, InstrumentEventArgs e){
        // The first close after an open clears every instrument's detectors and disarms the flag.
        // Further closes do nothing until the next open.
        if (_opened){
            _opened = false;
            foreach (var sig in _signalers){
                sig.Value.ResetSignaler();
            }
        }
    }

    private void HandleTimeAndSales(object? sender, TimeAndSalesEventArgs e){
        // Side becomes +1 for BUY and -1 otherwise. The instrument must have been registered at
        // open, or the indexer throws.
        _ohlcvs[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size, e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
    }
    
    private void CloseBars(object? sender, EventArgs args){
        foreach (KeyValuePair<IInstrument, Signaler> pair in _signalers){
            var target = pair.Value.UpdateTarget();
            IntradayTarget? intradayTarget = GetTarget(pair.Key);
    
            // Targets are only replaced while no entry has triggered for the instrument.
            if ((intradayTarget == null || !intradayTarget.EntryTriggered) && target.Item1 != 0){
                
                // Example: a mean range of 0.4 and a StopMultiplier of 2.5 give a delta of 1.0. A
                // long entry at 101.5 gets levels 100.5 and 102.5.
                double delta = _ohlcvs[pair.Key].Ranges.getMean() * StopMultiplier;
                
                if (target.Item1 > 0){
                    // Item2 here is the breakout bar's High for a long or its Low for a short.
                    IntradayTarget newTarget = new IntradayTarget(target.Item2, CalcTargetSize(pair.Key), true, target.Item2 - delta, target.Item2 + delta);

                    SetTarget(pair.Key, newTarget);
                } else if (target.Item1 < 0){
                    IntradayTarget newTarget = new IntradayTarget(target.Item2, -CalcTargetSize(pair.Key), true, target.Item2 + delta, target.Item2 - delta);

                    SetTarget(pair.Key, newTarget);
                }
            }
        }
    }
    
    private class Signaler
    {
        private OHLCVStream Stream { get; }
    
        int _setupDirection = 0;
        OHLCV? _lastBar = null;
        private LongShortSignaler _longSignal;
        private LongShortSignaler _shortSignal;
    
        public Signaler(OHLCVStream stream, IntradayAgent agent)
        {
            this.Stream = stream;
            _longSignal = new LongShortSignaler(true, this.Stream, agent);
            _shortSignal = new LongShortSignaler(false, this.Stream, agent);
        }

        public Tuple<int, double> UpdateTarget(){
            // When CloseBar returns no bar, the detectors' previous bars are left as they were.
            OHLCV? curBar = Stream.CloseBar();

            if (curBar == null) return new Tuple<int, double>(0, 0);
                
            var longSignal = _longSignal.UpdateTarget(curBar);
            var shortSignal = _shortSignal.UpdateTarget(curBar);

            // A bar that breaks out both ways yields (0, 0).
            if (longSignal.Item1 == 0 && shortSignal.Item1 != 0) return shortSignal;
            if (shortSignal.Item1 == 0 && longSignal.Item1 != 0) return longSignal;
            return new Tuple<int, double>(0, 0);
        }

        public void ResetSignaler(){
            _longSignal.ResetSignaler();
            _shortSignal.ResetSignaler();
        }
    }
    
    private class LongShortSignaler
    {
        public OHLCVStream Stream { get; }
        
        int _setupDirection = 0;
        OHLCV? _lastBar = null;
        private bool _isLong;
        private IntradayAgent _agent;

        public LongShortSignaler(bool isLong, OHLCVStream stream, IntradayAgent agent){
            this._agent = agent;
            this.Stream = stream;
            this._isLong = isLong;
        }
    
        /// <summary>
        /// Needs a previous bar, so the first bar after a reset only becomes the reference. Example
        /// for a long: the previous open is 100, the range EMA is 0.8 and Parameter is 1.5, so the
        /// threshold is 101.2. A bar with a Low of 99.9, at or below 100, and a High of 101.5, at
        /// or above 101.2, signals a long at 101.5.
        /// </summary>
        public Tuple<int, double> UpdateTarget(OHLCV curBar){
            Tuple<int, double> result = new Tuple<int, double>(0, 0);
            
            /* Target Calculators Here */
            if (_lastBar != null){
                if (_isLong){ // Long position
                    double threshold = _lastBar.Open + Stream.Ranges.getEMA() * this._agent.Parameter;
                    // The bar must trade back to the previous open and then reach the threshold;
                    // reaching the threshold alone is not enough.
                    if (curBar.Low <= _lastBar.Open && curBar.High >= threshold){
                        result = new Tuple<int, double>(1, curBar.High);
                    }
                } else{
                    // This is the mirror of the long case: the bar must reach the previous open
                    // from above and fall to Parameter EMA ranges below it, with the entry at the
                    // bar's Low.
                    double threshold = _lastBar.Open - Stream.Ranges.getEMA() * this._agent.Parameter;
                    if (curBar.High >= _lastBar.Open && curBar.Low <= threshold){
                        result = new Tuple<int, double>(-1, curBar.Low);
                    }
                }
            }
            
            /* End of Target Calculators */
            _lastBar = curBar;
            return result;
        }

        public void ResetSignaler(){
            // Clearing the reference bar makes the next UpdateTarget return (0, 0) and only store
            // that bar.
            _lastBar = null;
        }
    }
}
