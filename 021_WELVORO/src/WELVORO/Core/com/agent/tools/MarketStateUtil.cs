/*
 * Keeps two queues per instrument symbol, one of upcoming market open timestamps and one of close
 * timestamps, loaded from a future event list. Next-open and next-close queries drop entries
 * already in the past and return the first one left. Initialize must run before any query. The
 * queues are consumed as they go, so queries for one instrument need non-decreasing times.
 */
using welvoro.collections.extensions;
using welvoro.core.com.financial.marketdata.marketevent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.marketdata.marketevent.eums;

namespace welvoro.core.com.agent.tools {
    public class MarketStateUtil {

        public void Initialize(FutureEventListArgs e) {
            e.FutureEvents
                .Where(f => f.MarketEventType.Equals(MarketEventType.MARKET_STATE))
                .Select(f => (MarketStateEvent)f)
                .GroupBy(f => f.Instrument, f => f, (key, g) => (key, g.ToList()))
                .ForEach(f => {
                    // Dictionary.Add throws on a symbol already present, so each symbol can be
                    // loaded only once. Each queue keeps the order the events had in FutureEvents.
                    _futureStates.Add(f.key.Symbol, new(
                        new Queue<long>(
                            f.Item2.Where(g => g.MarketStateType.Equals(MarketStateTypeEnum.OPEN))
                            .Select(g => g.Timestamp)),
                        new Queue<long>(
                            f.Item2.Where(g => g.MarketStateType.Equals(MarketStateTypeEnum.CLOSED))
                            .Select(g => g.Timestamp)))
                    );
                });
            ;
        }
        // remove previous states from future states
        public long GetNextOpen(IInstrument inst, long currentTime) {
            var q = _futureStates[inst.Symbol].Item1;
            // The comparison is strict, so a timestamp equal to currentTime stays and is returned.
            // Peek throws if every entry has been dropped.
            while (q.Count > 0 && currentTime > q.Peek()) {
                q.Dequeue();
            }
            return q.Peek();
        }
        // returns next close at given time
        public long GetNextClose(IInstrument inst, long currentTime) {
            var q = _futureStates[inst.Symbol].Item2;
            while (q.Count > 0 && currentTime > q.Peek()) {
                q.Dequeue();
            }
            return q.Peek();
        }
        Dictionary<string, (Queue<long>, Queue<long>)> _futureStates = new ();
    }
}
