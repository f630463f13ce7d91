using System;
using welvoro.collections.time;
using welvoro.model.com.utility;

namespace welvoro.core.com.market.matching
{
    public partial class MatchingEngineMarket
    {
        /// <summary>
        /// The market's simulated clock hands out itself; it keeps the time of the last event
        /// processed.
        /// </summary>
        private partial class MESClock
        {
            public IClock Get()
            {
                return this;
            }

            public IClock Get(bool timeKeepingCheck)
            {
                return this;
            }

            /// <summary>The wall clock, for a market fed by live data.</summary>
            public IClock GetSystemClock()
            {
                return new SystemClock();
            }
        }

        private class SystemClock : IClock
        {
            public IClock Get()
            {
                return this;
            }

            public IClock Get(bool timeKeepingCheck)
            {
                return this;
            }

            public long GetNanoTime()
            {
                return Time.NanoTime(DateTime.UtcNow);
            }

            public long GetMilliTime()
            {
                return GetNanoTime() / 1000000;
            }
        }
    }
}
