/*
 * Generates intraday momentum entries from trade-flow imbalance. Trades go into one bar stream per
 * instrument, and a shared timer closes the bars and asks a per-instrument Signaler for a
 * direction and an entry price. Streams and signalers are created on market open, and only for
 * instruments already present in _expectedPosition. The timer is created along with the first of
 * these instruments. Each Signaler runs a long and a short LongShortSignaler over the same stream
 * and passes on only a one-sided result. CloseBars turns that result into an IntradayTarget whose
 * bracket levels sit a multiple of the mean bar range from the entry.
 */
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.tools;
using welvoro.model.api.com.events;
using welvoro.collections.buffers;
using welvoro.collections.containers;
using welvoro.collections.time;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.agents.intraday.momentum;

public class AggressorTrend : IntradayAgent
{
    private string? _timerName;
    private TimerKeeper? _timerKeeper;
    
    
    /// <summary>
    /// Filled together with _signalers in HandleFirstMarketOpen, so both maps hold the same keys
    /// and each Signaler reads the very stream stored here.
    /// </summary>
    private Dictionary<IInstrument, OHLCVStream> _ohlcvs = new Dictionary<IInstrument, OHLCVStream>();
    private Dictionary<IInstrument, Signaler> _signalers = new Dictionary<IInstrument, Signaler>();

    public AggressorTrend(string name) : base(name){
        _timerName = "SignalTimer_" + name;
    }

    public override bool init()
    {
        base.init();
        
        // AnnualizedScaler is computed when the start event arrives rather than during init.
        EventsHandler.OnStart += HandleStart;
        
        EventsHandler.OnMarketOpen += HandleFirstMarketOpen;
        EventsHandler.OnTimeAndSales += HandleTimeAndSales;
        
        return true;
    }
    
    public void HandleStart(object? sender, ConfigEventArgs e){
        // With flat-on-close, the scaler annualizes per signal bar of TriggerMillis; otherwise it
        // annualizes per trading day. In both cases it is the square root of how many such periods
        // fit in a trading year.
        if (this.GetFlatOnClose)
            this.AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / this.TriggerMillis);
        else
            this.AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / Time.MillisPerTradingDay);
    }
    
    /// <summary>
    /// Only in flat-on-close mode is this instrument's bar stream handed to the base sizing;
    /// otherwise the base is called without a stream. Looking up an instrument that was never
    /// registered at market open throws KeyNotFoundException.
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
    
    private void HandleFirstMarketOpen(object? sender, InstrumentEventArgs e){
        // The guard makes registration idempotent. Repeated opens for the same instrument, or
        // opens for instruments with no expected position, add nothing.
        if (_expectedPosition.ContainsKey(e.Instrument) && !_ohlcvs.ContainsKey(e.Instrument))
        {
            OHLCVStream stream = new OHLCVStream(this.Lookback);
            
            _ohlcvs.Add(e.Instrument, stream);
            _signalers.Add(e.Instrument, new Signaler(stream: stream, agent: this));

            // A single timer serves all instruments, and each of its ticks runs CloseBars over
            // every registered signaler.
            if (this._timerKeeper == null){
                this._timerKeeper = new TimerKeeper(this._timerName, TriggerMillis, this.EventsHandler, this.Manager);
                this._timerKeeper.OnTimerFire += CloseBars;
            }
        }

        // Once _agentSymbols is empty, this handler detaches itself, so later opens register no
        // further streams.
        if (this._agentSymbols.Count == 0) EventsHandler.OnMarketOpen -= HandleFirstMarketOpen;
    }
    
    private void HandleTimeAndSales(object? sender, TimeAndSalesEventArgs e){
        // The trade side is reduced to +1 for BUY and -1 for any other side before the stream
        // records it. Trades must only arrive for instruments registered at open, or the
        // dictionary indexer throws.
        _ohlcvs[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size, e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
    }

    private void CloseBars(object? sender, EventArgs args){
        foreach (KeyValuePair<IInstrument, Signaler> pair in _signalers){
            var target = pair.Value.UpdateTarget();
            IntradayTarget? intradayTarget = GetTarget(pair.Key);
    
            // A fresh signal replaces a pending, untriggered target. Once an entry has triggered,
            // the target is left alone.
            if ((intradayTarget == null || !intradayTarget.EntryTriggered) && target.Item1 != 0){ // if there's no order

                // Example: a mean bar range of 0.5 and a StopMultiplier of 2 give a delta of 1.0.
                // A long at 100 then gets levels 99 and 101, and a short at 100 gets 101 and 99.
                double delta = _ohlcvs[pair.Key].Ranges.getMean() * StopMultiplier;
                
                if (target.Item1 > 0){ // If valid long target
                    // Item2 is the signal bar's close; the size from CalcTargetSize is used as is
                    // for longs and negated for shorts.
                    IntradayTarget newTarget = new IntradayTarget(target.Item2, CalcTargetSize(pair.Key), true, target.Item2 - delta, target.Item2 + delta);

                    SetTarget(pair.Key, newTarget);
                } else if (target.Item1 < 0){ // Else if valid short target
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
            // Each timer tick closes the current bar here. If no bar comes back, neither detector
            // is updated and no signal is given.
            OHLCV? curBar = Stream.CloseBar();

            if (curBar == null) return new Tuple<int, double>(0, 0);
                
            var longSignal = _longSignal.UpdateTarget(curBar);
            var shortSignal = _shortSignal.UpdateTarget(curBar);

            // Conflicting signals, where both sides are non-zero, and the case of no signal both
            // yield (0, 0).
            if (longSignal.Item1 == 0 && shortSignal.Item1 != 0) return shortSignal;
            if (shortSignal.Item1 == 0 && longSignal.Item1 != 0) return longSignal;
            return new Tuple<int, double>(0, 0);
        }
    }
    
    private class LongShortSignaler  // Helper class to modularise long & short target calculations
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
        /// Counts consecutive bars whose volume-imbalance z-score passes Parameter in this side's
        /// direction, and signals only when the count is exactly 1 and the bar's return agrees.
        /// Example with Parameter 2: z-scores of 2.3 and then 2.5, both with positive returns, give
        /// a long at the first bar's close and nothing on the second, because the count is then 2.
        /// A bar with z 1.0 resets the count to 0.
        /// </summary>
        public Tuple<int, double> UpdateTarget(OHLCV curBar){
            Tuple<int, double> result = new Tuple<int, double>(0, 0);
            
            /* Target Calculators Here */
            if (Stream.VolumeImbalances.isFull()){ // Initialise only when OHLCVStream is full
                // Until the imbalance buffer is full, the counter keeps whatever value it has.
                if (_isLong){
                    if (Stream.VolumeImbalances.getZscore(curBar.VolumeImbalance) >= this._agent.Parameter){
                        _setupDirection += 1;
                    } else{
                        _setupDirection = 0; // reset conditions
                    }   
                }
                else{ // Short Condition
                    if (Stream.VolumeImbalances.getZscore(curBar.VolumeImbalance) <= -this._agent.Parameter){
                        _setupDirection += 1;
                    } else{
                        _setupDirection = 0; // reset conditions
                    }
                }
            }

            // A positive return confirms a long and a negative return confirms a short; a zero
            // return confirms neither.
            if (_setupDirection == 1){
                if (_isLong){
                    if (curBar.PriceReturn > 0){
                        result = new Tuple<int, double>(1, curBar.Close);
                    }
                }
                else{
                    if (curBar.PriceReturn < 0){
                        result = new Tuple<int, double>(-1, curBar.Close);
                    }
                }
            }
            
            /* End of Target Calculators */
            _lastBar = curBar;
            return result;
        }
    }
}
