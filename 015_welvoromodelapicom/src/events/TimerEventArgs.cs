/*
 * Carries the id of the timer concerned, matching the timerId given to ScheduleTimerEvent or
 * SchedulePeriodicTimerEvent.
 */
namespace welvoro.model.api.com.events
{
    public class TimerEventArgs : TimestampedEventArgs
    {
        public readonly string TimerId;
        public TimerEventArgs(long timestamp, string timerId) : base(timestamp)
        {
            TimerId = timerId;
        }
    }
}
