/*
 * Trading states of an instrument. The upper-case names are aliases with the same values, so
 * POST_TRADE equals PostMarket and PRE_TRADE equals PreMarket.
 */
namespace welvoro.model.api.com.financial.marketdata
{
    public enum InstrumentTradingStatus
    {
        ReadyToTrade,
        PostMarket,
        PreMarket,
        MarketClosed,
        TradingHalt,
        Unknown,
        READY_TO_TRADE = ReadyToTrade,
        POST_TRADE = PostMarket,
        PRE_TRADE = PreMarket,
        MARKET_CLOSED = MarketClosed,
        TRADING_HALT = TradingHalt,
        UNKNOWN = Unknown
    }
}
