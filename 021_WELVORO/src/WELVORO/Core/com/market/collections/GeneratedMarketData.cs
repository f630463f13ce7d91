/*
 * Holds a single timestamped instrument datum with no agent attached; ToString prints the data
 * followed by the runtime type name.
 */
using welvoro.collections.wrappers;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent;
using welvoro.model.api.com.config;

namespace welvoro.core.com.market.collections
{
    public class GeneratedMarketData
    {
        public TimestampedData<IInstrument> _td;

        public GeneratedMarketData(TimestampedData<IInstrument> td)
        {
            _td = td;
        }

        public string ToString()
        {
            return _td + " " + GetType();
        }
    }
}
