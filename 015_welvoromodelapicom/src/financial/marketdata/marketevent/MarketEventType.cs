namespace welvoro.model.api.com.financial.marketdata.marketevent
{
    /// <summary>
    /// Kind of a market event; Future marks a bundle of upcoming events.
    /// </summary>
    public enum MarketEventType
    {
        Heartbeat,
        Open,
        Close,
        Halt,
        Resume,
        EconomicNumber,
        MarketState,
        Future,
        CompanyFundamental,
        CompanyForecast
    }
}
