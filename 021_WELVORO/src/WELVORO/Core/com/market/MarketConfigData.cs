/*
 * Pairs a market configuration with its market state in a serializable holder; both values come
 * from the constructor and can be swapped through setters, while Name and IsValid have no setter
 * and nothing here assigns them.
 */
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.market;
using welvoro.model.com.market;
using System;

namespace welvoro.core.com.market
{
    [Serializable]
    public class MarketConfigData : IMarketConfigData
    {

        private string _name;
        private IMarketConfig _marketConfig;
        private MarketStateEnum _marketState;
        private bool _isValid;

        public MarketConfigData(IMarketConfig marketConfig, MarketStateEnum marketState)
        {
            _marketConfig = marketConfig;
            _marketState = marketState;
        }


        public string Name => _name;

        public IMarketConfig MarketConfig { get => _marketConfig; set => _marketConfig = value; }
        public MarketStateEnum MarketState { get => _marketState; set => _marketState = value; }
        public bool IsValid => _isValid;
    }
}
