/*
 * Adds a PiqExponent value, readable only through its getter, to the engine config and always
 * turns match logging off.
 */
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.market.matching;

namespace welvoro.core.com.market.matching.engine
{
    public class MatchingEngineFastConfig : MatchingEngineConfig
    {
        private double _piqExponent;

        public MatchingEngineFastConfig
        (
            IInstrument     instrument,
            double          piqExponent
        ) 
            : base(instrument,false)
        {
            _piqExponent = piqExponent;
        }

        public double PiqExponent {  get => _piqExponent; }
    }
}
