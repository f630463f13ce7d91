/*
 * Books two end-of-day timer events for an agent each trading day, each at a random offset before
 * the next market close. The constructor subscribes to the handler's open and close events. On the
 * first open of a day, the close time comes from MarketStateUtil and both timers go through the
 * manager. A close clears the flag so that the next open books them again.
 */
using welvoro.collections.time;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.securities;

namespace welvoro.core.com.agent.tools {
    public class EodSignaler {
        private IInstrument _inst;
        private AMAgentEventsHandler _handler;
        private AMAgentManager _manager;
        private MarketStateUtil _marketStateUtil;
        private Random _random;
        /// <summary>
        /// Set once the timers are booked and cleared on close, so further open events before the
        /// next close schedule nothing.
        /// </summary>
        private bool _setTimersForDay;

        public static string EOD_FIRST => "EOD_FIRST";
        public static string EOD_SECOND => "EOD_SECOND";

        // 300 to 1200 is before time
        static (int, int) _eodTime1 => (300, 1200); // time leftover in seconds
        // 30 to 300
        static (int, int) _eodTime2 => (30, 300);
        public EodSignaler(IInstrument inst,
            AMAgentEventsHandler handler,
            AMAgentManager manager,
            MarketStateUtil marketStateUtil,
            Random random) {
            _inst = inst;
            _handler = handler;
            _manager = manager;
            _marketStateUtil = marketStateUtil;
            _random = random;
            _handler.OnMarketOpen += HandleMarketOpen;
            _handler.OnMarketClose += HandleMarketClose;
        }

        public void HandleMarketOpen(object sender, InstrumentEventArgs e) {
            if (!_setTimersForDay) {
                var nextClose =
                    Time.NanoToMillisec(
                        _marketStateUtil.GetNextClose(_inst, e.Timestamp) - e.Timestamp);
                // Both delays are in milliseconds from now. With the close one hour away
                // (3,600,000 ms) and a draw of 600 s, EOD_FIRST fires at 3,000,000 ms. Random.Next
                // excludes its upper bound, so the offsets run 300–1199 s and 30–299 s.
                _manager.ScheduleTimerEvent(EOD_FIRST,
                    nextClose - Time.SecToMillis(_random.Next(_eodTime1.Item1, _eodTime1.Item2)));
                _manager.ScheduleTimerEvent(EOD_SECOND,
                    nextClose - Time.SecToMillis(_random.Next(_eodTime2.Item1, _eodTime2.Item2)));
                _setTimersForDay = true;
            }
        }

        public void HandleMarketClose(object sender, InstrumentEventArgs e) {
            // reset timers
            _setTimersForDay = false;
        }
    }
}
