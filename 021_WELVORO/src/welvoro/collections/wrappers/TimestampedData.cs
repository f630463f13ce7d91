using System;

namespace welvoro.collections.wrappers
{
    /// <summary>
    /// An event or message with the key it belongs to and its time in nanoseconds, which the
    /// market may restamp; instances order by time, so queues of them hand out the earliest first.
    /// </summary>
    public class TimestampedData<K> : IComparable<TimestampedData<K>>
    {
        public readonly object data;
        public readonly K Key;
        public long timestamp;

        public TimestampedData(object data, K key, long timestamp)
        {
            this.data = data;
            Key = key;
            this.timestamp = timestamp;
        }

        public TimestampedData(object data, long timestamp) : this(data, default, timestamp)
        {
        }

        public int CompareTo(TimestampedData<K> other)
        {
            return timestamp.CompareTo(other.timestamp);
        }

        public override string ToString()
        {
            return timestamp + " " + Key + " " + data;
        }
    }
}
