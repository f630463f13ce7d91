using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;

namespace welvoro.core.com.agent.tools;

/// <summary>
/// Keeps one named timer firing every fireMillis across trading days; on each reopen the elapsed
/// close time is added to the last fire time so the period carries over the gap.
/// </summary>
public class TimerKeeper
{
    private bool _setOpenTimerForDay;
    private long _lastTimerFire = -1L;
    private long _lastCloseTime = -1L;
    private string _timerName;
    private long _fireMillis;
    private AMAgentEventsHandler _handler;
    private AMAgentManager _manager;
    private event EventHandler<EventArgs> _onTimerFire;

    /// <summary>
    /// Subscribes to open, close and timer events at construction; nothing here unsubscribes, so
    /// the keeper lives as long as the handler holds it.
    /// </summary>
    public TimerKeeper(string timerName, long fireMillis, AMAgentEventsHandler handler, AMAgentManager manager)
    {
        _timerName = timerName;
        _fireMillis = fireMillis;
        _handler = handler;
        _manager = manager;

        _handler.OnMarketOpen += ScheduleEventsOnOpen;
        _handler.OnMarketClose += HandleMarketClose;
        _handler.OnTimerEvent += HandleTimerEvent;
    }

    public event EventHandler<EventArgs> OnTimerFire
    {
        // Removing before adding makes each subscriber appear once, so a repeated subscription
        // does not double the callbacks.
        add
        {
            _onTimerFire -= value;
            _onTimerFire += value;
        }
        remove { _onTimerFire -= value; }
    }


    /// <summary>
    /// Cancelling on close stops the timer firing while the market is shut; the open handler
    /// reschedules it.
    /// </summary>
    public void HandleMarketClose(object? sender, InstrumentEventArgs e)
    {
        _lastCloseTime = e.Timestamp;
        _setOpenTimerForDay = false;
        _manager.CancelTimerEvent(_timerName);
    }

    private void ScheduleEventsOnOpen(object? sender, InstrumentEventArgs e)
    {
        // Several open events in one day schedule only once; the flag is cleared on close.
        if (_setOpenTimerForDay) return;

        // Shifting the last fire by the closed duration makes the next delay count only trading
        // time. Example: last fire at 10s before close, reopen after 60s of closure, so the last
        // fire moves forward 60s.
        if (_lastCloseTime > 0)
        {
            long diff = e.Timestamp - _lastCloseTime;
            if (_lastTimerFire > 0)
                _lastTimerFire += diff;
        }

        long delay = NextTimerDelayMs(e.Timestamp);

        // A delay of zero, or a small negative delay up to one second, fires immediately; anything
        // more negative throws.
        if (delay <= 0)
        {
            //This happens when the it's the next day and we skipped over the timer event (usually in Quote based mode)
            //if it's more negative than 1 second, we have a problem (that means we replayed out of order events out of order)
            if (delay < -1 * 1000)
            {
                throw new Exception("Attempt at Timer VERY NEGATIVE");
            }
            else //just fire it, it's likely we skipped this one as we derived it from market/quote data
                FireEvents(e.Timestamp);
        }
        else
            _manager.ScheduleTimerEvent(_timerName, delay);

        _setOpenTimerForDay = true;
    }

    //Returns a long value of milliseconds remaining until the next timer event should be scheduled.
    //The issue is that before the event is scheduled, the current time, represented by the tsNanos param, can exceed the next fire time (shown by 
    //the difference between tsNanos and the lastTimerFire time).  If that is the case, the system will generate a message
    //stating a timer cannot be scheduled for a past time.  The way this methods works is that the fireMillis time is decremented
    //by the amount the timestamp has been exceeded.
    private long NextTimerDelayMs(long tsNanos)
    {
        // On the first call the current time becomes the base, so the first delay is the full
        // fireMillis.
        if (_lastTimerFire < 0)
        {
            _lastTimerFire = tsNanos;
        }

        // Timestamps are in nanoseconds and fireMillis in milliseconds, so the gap is converted
        // before subtracting. Example: fireMillis 5000 with 2000 ms elapsed gives 3000.
        long ms = welvoro.collections.time.Time.NanoToMillisec(tsNanos - _lastTimerFire);

        return (_fireMillis - ms);
    }

    public void HandleTimerEvent(object? sender, TimerEventArgs e)
    {
        // Timer events for other names share the handler and are ignored here.
        if (e.TimerId.Equals(_timerName))
        {
            FireEvents(e.Timestamp);
        }
    }

    private void FireEvents(long ts)
    {
        // The fire time is recorded before rescheduling so the next delay counts from this fire;
        // called with ts equal to the last fire, the delay is the full fireMillis.
        _lastTimerFire = ts;

        _onTimerFire?.Invoke(this, EventArgs.Empty);

        _manager.ScheduleTimerEvent(_timerName, NextTimerDelayMs(ts));
    }
}
