using welvoro.model.api.com.config;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.market;
using welvoro.model.com.market.managers;
using welvoro.model.com.utility;


namespace welvoro.model.com.market
{



    /// <summary>
    /// Configuration and current state of one market as seen by the data layer.
    /// </summary>
    public interface IMarketConfigData
    {

        /// <summary>
        /// Name used as partition to gather data according to simulation
        /// </summary>
        string Name { get; }

        IMarketConfig MarketConfig { get; set; }

        MarketStateEnum MarketState { get; set; }

        /// <summary>
        /// Consumers check this before using MarketConfig or MarketState.
        /// </summary>
        bool IsValid { get; }
    }




}
