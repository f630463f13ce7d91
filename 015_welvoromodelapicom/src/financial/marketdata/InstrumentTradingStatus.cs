namespace welvoro.model.api.com.financial.marketdata
{
    /// <summary>
    /// Trading phase of an instrument; Unknown is the fallback.
    /// </summary>
    public enum InstrumentTradingStatus
    {
        ReadyToTrade,
        PostMarket,
        PreMarket,
        MarketClosed,
        TradingHalt,
        Unknown
    }
}
