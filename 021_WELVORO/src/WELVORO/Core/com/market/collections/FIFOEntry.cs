/*
 * Wraps a timestamped instrument datum so entries sort first by the datum's own comparison. On a
 * tie they sort by a tie-breaker fixed at construction: a random draw when jitter is on, otherwise
 * a process-wide creation counter. Two distinct entries therefore never compare equal, so a sorted
 * collection keeps both of two same-time events. Compare forwards to CompareTo, so one object can
 * serve as both element and comparer.
 */
using welvoro.collections.wrappers;
using welvoro.model.api.com.financial.securities;
using System;
using System.Collections.Generic;
using System.Threading;

namespace welvoro.core.com.market.collections
{
    public class  FIFOEntry : IComparable<FIFOEntry>, IComparer<FIFOEntry>
    {
        private readonly bool _applyJitter;
        private readonly double _jitter;
        private readonly long _seqNum;
        private readonly  TimestampedData<IInstrument> _entry;
        public static Random Jitterer = new Random();
        private static long seq = 0;
        private static readonly object _randLock = new object();

        public FIFOEntry(TimestampedData<IInstrument> entry, bool applyJitter = false)
        {
            // Interlocked keeps the counter unique when entries are built on several threads;
            // without jitter, the earlier-built entry sorts first on a tie.
            _seqNum = Interlocked.Increment(ref seq);
            _applyJitter = applyJitter;
            if (applyJitter)
            {
                // The shared Random is guarded because System.Random is not thread-safe.
                lock (_randLock)
                {
                    _jitter = Jitterer.NextDouble();
                }
            }
            _entry = entry;
        }

        public TimestampedData<IInstrument> Entry => _entry;

        public int CompareTo(FIFOEntry other)
        {
            int c = _entry.CompareTo(other._entry);
            // A reference check, so an entry compared with itself still returns 0.
            if (c == 0 && this != other)
            {
                    if (_applyJitter)
                    {
                        c = (_jitter < other._jitter) ? -1 : 1;
                    }
                    else
                    {
                        c = (_seqNum < other._seqNum) ? -1 : 1;
                    }
            }
            return c;
        }

        public int Compare(FIFOEntry x, FIFOEntry y)
        {
            return x.CompareTo(y);
        }
    }

   
}
