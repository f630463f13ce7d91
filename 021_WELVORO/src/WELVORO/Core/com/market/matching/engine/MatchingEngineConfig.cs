/*
 * Carries the instrument an engine trades, fixed at construction, and a settable flag that turns
 * on writing each match to the matching log; the flag is off by default.
 */
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.market.matching;

namespace welvoro.core.com.market.matching.engine
{
    public class MatchingEngineConfig
    {
        private IInstrument     _instrument;

        public MatchingEngineConfig
        (
            IInstrument     instrument,
            bool logMatches= false
        )
        {
            _instrument = instrument;
            LogMatches = logMatches;
        }

        public IInstrument Instrument { get => _instrument;}

        public bool LogMatches { get; set; }
    }
}
