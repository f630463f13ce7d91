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
        }
    }
}
