/*
 * Generates trend entries from runs of higher highs with higher lows, or lower lows with lower
 * highs. Trades go into per-instrument bar streams registered on market open, and a single timer
 * created with the first instrument closes all bars. Each tick's bar goes to a long and a short
 * detector that count how many consecutive bars extend the pattern. From the second consecutive
 * bar on, the detector emits an entry offset from the close by a multiple of the mean range.
 * CloseBars sets a bracketed IntradayTarget for every such signal.
 */
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.tools;
using welvoro.model.api.com.events;
using welvoro.collections.buffers;
using welvoro.collections.containers;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.agents.intraday.momentum;

public class HighLowTrend : IntradayAgent
{
    private string? _timerName;
    private TimerKeeper? _timerKeeper;

    private Dictionary<IInstrument, OHLCVStream> _ohlcvs = new Dictionary<IInstrument, OHLCVStream>();
    private Dictionary<IInstrument, Signaler> _signalers = new Dictionary<IInstrument, Signaler>();
    
    public HighLowTrend(string name) : base(name){
        _timerName = "SignalTimer_" + name;
    }
    
    public override bool init()
    {
        base.init();

        // There is no start handler or CalcTargetSize override, so AnnualizedScaler is not set
        // here and sizing calls the base with only the instrument.
        EventsHandler.OnMarketOpen += HandleFirstMarketOpen;
        EventsHandler.OnTimeAndSales += HandleTimeAndSales;
        
        return true;
    }
    
    private void HandleFirstMarketOpen(object? sender, InstrumentEventArgs e){
        // Registration is idempotent and limited to instruments with an expected position.
        if (_expectedPosition.ContainsKey(e.Instrument) && !_ohlcvs.ContainsKey(e.Instrument))
        {
            OHLCVStream stream = new OHLCVStream(this.Lookback);
            
            _ohlcvs.Add(e.Instrument, stream);
            _signalers.Add(e.Instrument, new Signaler(stream: stream, agent: this));

            // One timer serves every instrument.
            if (this._timerKeeper == null){
                this._timerKeeper = new TimerKeeper(this._timerName, TriggerMillis, this.EventsHandler, this.Manager);
                this._timerKeeper.OnTimerFire += CloseBars;
            }
        }

        // Once _agentSymbols is empty, the handler detaches itself.
        if (this._agentSymbols.Count == 0) EventsHandler.OnMarketOpen -= HandleFirstMarketOpen;
    }

    private void HandleTimeAndSales(object? sender, TimeAndSalesEventArgs e){
        // Side becomes +1 for BUY and -1 otherwise. An unregistered instrument makes the indexer
        // throw.
        _ohlcvs[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size, e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
    }

    private void CloseBars(object? sender, EventArgs args){
        foreach (KeyValuePair<IInstrument, Signaler> pair in _signalers){
            var target = pair.Value.UpdateTarget();
            
            // Every non-zero signal is passed to SetTarget with no check for a triggered entry. A
            // run of qualifying bars therefore produces a new target on each bar.
            if (target.Item1 != 0){
                // Delta is the mean bar range times StopMultiplier; the long bracket sits delta
                // below and above the entry, and the short bracket is mirrored.
                double delta = _ohlcvs[pair.Key].Ranges.getMean() * StopMultiplier;
                if (target.Item1 > 0){ // If valid long target
                    IntradayTarget newTarget = new IntradayTarget(target.Item2,  CalcTargetSize(pair.Key), true, target.Item2 - delta, target.Item2 + delta);
                    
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
            // With no closed bar, both detectors keep their previous bar and counts.
            OHLCV? curBar = Stream.CloseBar();

            if (curBar == null) return new Tuple<int, double>(0, 0);
                
            var longSignal = _longSignal.UpdateTarget(curBar);
            var shortSignal = _shortSignal.UpdateTarget(curBar);

            // If both sides signal at once, or neither does, the result is (0, 0).
            if (longSignal.Item1 == 0 && shortSignal.Item1 != 0) return shortSignal;
            if (shortSignal.Item1 == 0 && longSignal.Item1 != 0) return longSignal;
            return new Tuple<int, double>(0, 0);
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
        /// The first bar only becomes the reference. Example for a long: bars with High/Low of
        /// 10/9, 11/9.5 and 12/10 raise the count to 1 and then 2, so the third bar signals. A bar
        /// with 12.5/9.8 then resets the count to 0, because its low is lower.
        /// </summary>
        public Tuple<int, double> UpdateTarget(OHLCV curBar){
            Tuple<int, double> result = new Tuple<int, double>(0, 0);
            
            /* Target Calculators Here */
            if (_lastBar != null){
                // Both extremes must strictly exceed the previous bar's; a bar that merely ties
                // either one resets the run.
                if (_isLong){ // Long position, HH + HL positive
                    if (curBar.High > _lastBar.High && curBar.Low > _lastBar.Low){
                        _setupDirection += 1;
                    } else{
                        _setupDirection = 0;
                    }
                } else{
                    if (curBar.Low < _lastBar.Low && curBar.High < _lastBar.High){
                        _setupDirection += 1;
                    } else{
                        _setupDirection = 0;
                    }
                }
            }

            // The condition is at least two, so once a run reaches two bars, each further
            // qualifying bar signals again.
            if (_setupDirection >= 2){
                if (_isLong){
                    // The entry sits Parameter mean ranges beyond the close. With a close of 100,
                    // a mean range of 0.4 and Parameter 2, a long enters at 100.8; a short would
                    // enter at 99.2.
                    result = new Tuple<int, double>(1, curBar.Close + Stream.Ranges.getMean() * this._agent.Parameter);
                } else{
                    result = new Tuple<int, double>(-1, curBar.Close - Stream.Ranges.getMean() * this._agent.Parameter);
                }
            }
            
            /* End of Target Calculators */
            _lastBar = curBar;
            return result;
        }
    }
}
