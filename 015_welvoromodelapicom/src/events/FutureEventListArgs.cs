/*
 * Carries a timestamped list of upcoming market events for OnFutureEventList. The list reference
 * is stored as passed in, so later changes to that list show through.
 */
using welvoro.model.api.com.financial.marketdata;
using System.Collections.Generic;

namespace welvoro.model.api.com.events
{
    public class FutureEventListArgs : TimestampedEventArgs
    {
        public readonly List<AMMarketEvent> FutureEvents;
        public FutureEventListArgs(long timestamp, List<AMMarketEvent> futureEvents) : base(timestamp)
        {
            FutureEvents = futureEvents;
        }
    }
}
