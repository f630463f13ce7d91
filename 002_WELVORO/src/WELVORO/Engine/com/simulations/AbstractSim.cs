/*
 * Abstract base for simulation runners. The constructor receives a configuration path, and each
 * subclass implements RunSimulations. In the subclasses shown, that method builds a market from
 * configuration, runs it to the end and reports the outcome as a bool.
 */
using welvoro.collections.utils;
using welvoro.core.com.ExternalRPCMarket;
using welvoro.core.com.financial.securities;
using welvoro.engine.com.agents.helpers;
using welvoro.engine.com.agents.instutitonal;
using welvoro.engine.com.agents.marketmaker;
using welvoro.engine.com.agents.meanreversion;
using welvoro.engine.com.agents.momentum;
using welvoro.engine.com.agents.pairstrader;
using welvoro.engine.com.agents.priceseed;
using welvoro.engine.com.agents.intraday.momentum;
using welvoro.engine.com.agents.intraday.reversion;
using welvoro.engine.com.agents.intraday.random;
using welvoro.engine.com.agents.intraday;
using welvoro.logging.com.basic;
using welvoro.model.api.com.engine;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.simulations
{
    public abstract class AbstractSim
    {

        private string _configFileName;

        public AbstractSim(string configFileName)
        {
            _configFileName = configFileName;
        }
        /// <summary>
        /// Returns true when the run or batch finished and false when a step failed; both
        /// subclasses shown catch every exception and return false rather than throwing.
        /// </summary>
        public abstract bool RunSimulations();
    }
}
