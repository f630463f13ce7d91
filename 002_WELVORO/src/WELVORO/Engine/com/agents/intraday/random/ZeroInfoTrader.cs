/*
 * Trades at random moments in random directions. Per-instrument signal timers fire after gaps
 * drawn from a Weibull distribution, and each firing moves the expected position by a signed
 * random-direction size around the current midprice. Trade prints still feed per-instrument bar
 * streams, and a separate timer closes those bars only so that their range statistics can size the
 * bracket distance. Market open arms firing and starts each registered instrument's timer chain.
 * Every firing reschedules itself while the market is open.
 */
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.tools;
using welvoro.model.api.com.events;
using MathNet.Numerics.Distributions;
using welvoro.collections.time;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.market;
using welvoro.collections.containers;
using welvoro.collections.buffers;

namespace welvoro.engine.com.agents.intraday.random;

public class ZeroInfoTrader : IntradayAgent{

    private string? _volTimerName;
    private TimerKeeper? _timerKeeper;
    private string? _signalTimerName;
    /// <summary>
    /// Redrawn as 0 to 4 before every sizing in FireTrade and exposed through NextPricingSide.
    /// </summary>
    private int _nextPricingSide;
    private bool _isOpen = false;
    
    private Dictionary<IInstrument, OHLCVStream> _ohlcvs = new Dictionary<IInstrument, OHLCVStream>();
    private List<IInstrument> _instruments = new List<IInstrument>();
    private Dictionary<string, IInstrument> _timerNameToInstrument = new Dictionary<string, IInstrument>(); // assuming only one timer event is needed
    private Dictionary<IInstrument, string> _instrumentToTimerName = new Dictionary<IInstrument, string>(); // assuming only one timer event is needed

    /// <summary>
    /// A Weibull shape of 1 gives exponentially distributed gaps between firings, with a scale of
    /// Parameter seconds.
    /// </summary>
    private double _weibullShape = 1;
    
    public override int NextPricingSide {
        get => _nextPricingSide;
    }
    
    public int NextDirection {
        // A fair coin: Random.Next excludes its upper bound, so this is 0 or 1.
        get => _random.Next(0, 2);
    }

    public ZeroInfoTrader(String name) : base(name){
        _volTimerName = "VolTimer_" + name;
        _signalTimerName = "SignalTimer_" + name;
    }
    
    public override bool init()
    {
        base.init();

        EventsHandler.OnMarketOpen += HandleFirstMarketOpen;
        
        EventsHandler.OnTimeAndSales += HandleTimeAndSales;
        EventsHandler.OnTimerEvent += FireTrade;
        
        // HandleMarketOpen is subscribed after HandleFirstMarketOpen, so on the first open the
        // timer-name map is filled before it is read.
        EventsHandler.OnMarketOpen += HandleMarketOpen;
        EventsHandler.OnMarketClose += HandleMarketClose;
        
        return true;
    }

    private void HandleFirstMarketOpen(object? sender, InstrumentEventArgs e){ // This event is to assign OHLCVStream instances to each instrument due to parameter required
        if (_expectedPosition.ContainsKey(e.Instrument) && !_ohlcvs.ContainsKey(e.Instrument)){
            OHLCVStream stream = new OHLCVStream(this.Lookback);
            
            _ohlcvs.Add(e.Instrument, stream);
            _instruments.Add(e.Instrument);
            
            // The timer id is the signal prefix plus the symbol. Both maps must hold the same
            // pairs so that FireTrade can map an id back to its instrument.
            _instrumentToTimerName.Add(e.Instrument, _signalTimerName + e.Instrument.Symbol);
            _timerNameToInstrument.Add(_signalTimerName + e.Instrument.Symbol, e.Instrument);

            if (this._timerKeeper == null){
                // The first registered instrument creates this single bar-closing timer.
                this._timerKeeper = new TimerKeeper(this._volTimerName, TriggerMillis, this.EventsHandler, this.Manager);
                this._timerKeeper.OnTimerFire += CloseBars;
            }
        }

        // Once _agentSymbols is empty, the handler detaches itself.
        if (this._agentSymbols.Count == 0) EventsHandler.OnMarketOpen -= HandleFirstMarketOpen;
    }

    private void HandleTimeAndSales(object? sender, TimeAndSalesEventArgs e){
        // Side becomes +1 for BUY and -1 otherwise; an unregistered instrument makes the indexer
        // throw.
        _ohlcvs[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size, e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
    }

    private void CloseBars(object? sender, EventArgs args){
        // The closed bars themselves are discarded; closing them only feeds the Ranges statistics
        // used for delta in FireTrade.
        foreach (KeyValuePair<IInstrument, OHLCVStream> pair in _ohlcvs){
            pair.Value.CloseBar();
        }
    }
    
    /// <summary>
    /// No stream lookup happens here; the optional stream, null by default, is passed straight to
    /// the base in flat-on-close mode.
    /// </summary>
    public override long CalcTargetSize(IInstrument inst, OHLCVStream? stream = null)
    {
        if (!GetFlatOnClose)
        {
            return base.CalcTargetSize(inst);
        }

        return base.CalcTargetSize(inst, stream);
    }
    
    private void FireTrade(object? sender, TimerEventArgs e){
        // Timer events whose ids are not in the map are ignored.
        if (_timerNameToInstrument.TryGetValue(e.TimerId, out IInstrument inst))
        {
            // A firing while closed does not reschedule, so the chain stops until an open restarts
            // it.
            if (!_isOpen) return;
            
            // Rescheduling happens before the book check, so a missing or one-sided book skips
            // only this trade and the chain continues.
            Manager.ScheduleTimerEvent(_instrumentToTimerName[inst], GetNextTimerOffset());
            GetTarget(inst);
            AMOrderBook book = Manager.GetOrderBookForInstrument(inst);
            if (book == null || !book.HasBothSides()) return;
            
            OHLCVStream curStream = _ohlcvs[inst];
            double curPrice = book.Midprice;
            // Before any range has been recorded, the fallback is the price times DefaultVol.
            // Example: price 50, DefaultVol 0.01 and StopMultiplier 2 give a delta of 1.0.
            double delta = (curStream.Ranges.getLength() > 0 ? curStream.Ranges.getMean() : curPrice * DefaultVol) * StopMultiplier;
            
            _nextPricingSide = CalcNextPricingSide();
            long targetSize = CalcTargetSize(inst);
            
            if (this.NextDirection != 0) targetSize = -targetSize;
            
            long newPosint = _expectedPosition[inst] + targetSize;

            // When the move flips the sign of the position, the new position is shrunk. Example:
            // expected 100 plus -300 gives -200; the signs differ, so with a factor of 0.5 it
            // becomes -100.
            if (Math.Sign(newPosint) * Math.Sign(_expectedPosition[inst]) < 0) newPosint = (long)Math.Round(newPosint * (1 - this.zeroInfoReversionFactor));
            
            // A resulting position of zero takes the short-side bracket.
            if (newPosint > 0) {
                IntradayTarget target = new IntradayTarget(curPrice, newPosint, true, curPrice - delta, curPrice + delta);
                // The entry is marked as triggered at once rather than waiting on a price.
                target.TriggerEntry();
                this.SetTarget(inst, target);
            } else{
                IntradayTarget target = new IntradayTarget(curPrice, newPosint, true, curPrice + delta, curPrice - delta);
                target.TriggerEntry();
                this.SetTarget(inst, target);
            }
        }
        
    }

    /// <summary>
    /// Each open starts the signal chain for its instrument, but only for an instrument that
    /// already has a timer name.
    /// </summary>
    public void HandleMarketOpen(object? sender, InstrumentEventArgs e){
        if (!_isOpen){
            _isOpen = true;
        }
         
        if (_instrumentToTimerName.TryGetValue(e.Instrument, out string timerName))
        {
            Manager.ScheduleTimerEvent(timerName, GetNextTimerOffset());
        }
    }
    
    public void HandleMarketClose(object? sender, InstrumentEventArgs e){
        _isOpen = false;
        Manager.CancelTimerEvent(_signalTimerName);
    }

    private long GetNextTimerOffset()
    {
        // The sample is redrawn until its millisecond value is positive, so no timer is scheduled
        // with a zero or negative delay.
        long result = Time.SecToMillis(Weibull.Sample(_random, _weibullShape, this.Parameter));
        while (result <= 0)
        {
            result = Time.SecToMillis(Weibull.Sample(_random, _weibullShape, this.Parameter));
        }

        return result;
    }
    
    /// <summary>
    /// Returns 0 to 4, because Random.Next excludes the upper bound of 5.
    /// </summary>
    private int CalcNextPricingSide()
    {
        return _random.Next(0, 5);
    }
}
