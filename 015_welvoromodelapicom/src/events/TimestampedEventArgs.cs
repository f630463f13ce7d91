/*
 * Base of every event argument class here, holding a long timestamp fixed at construction.
 */
using System;

namespace welvoro.model.api.com.events
{
    public class TimestampedEventArgs : EventArgs
    {
        public readonly long Timestamp;
        public TimestampedEventArgs(long timestamp)
        {
            Timestamp = timestamp;
        }
    }
}
