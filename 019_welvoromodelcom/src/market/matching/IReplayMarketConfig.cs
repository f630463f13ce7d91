using System.Collections.Generic;
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.com.market.matching
{
    /// <summary>
    /// Config for a replay market that pairs with a matching market by name.
    /// </summary>
    public interface IReplayMarketConfig : IMarketEngineConfig
    {
        string MatchingMarketName { get; }

        #region Instruments 

        /// <summary>
        /// Trading in these instruments will also be simulated (if needs be)
        /// </summary>
        List<IInstrument> Instruments { get; }

        #endregion


        #region RNG configuration
        /// <summary>
        /// Presence flags "Initial" random number generator with a seed. This random number generator will output the seed for the market pRNGs of all instruments
        /// Present seedData will be rdReseed(..)'d everytime the TRS is reset
        /// </summary>
        int RNGSeed { get; }
        #endregion

    }
}
