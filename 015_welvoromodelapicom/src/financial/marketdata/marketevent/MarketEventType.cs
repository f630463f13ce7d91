/*
 * Kinds of market event, read through AMMarketEvent.MarketEventType to tell event classes apart.
 */
namespace welvoro.model.api.com.financial.marketdata.marketevent
{
    public enum MarketEventType
    {
        HEARTBEAT,
        Open,
        Close,
        Halt,
        Resume,
        MARKET_DATA_ECONOMIC_NUMBER_EVENT,
        MARKET_STATE,
        FUTURE_EVENTS,
        CompanyFundamental,
        CompanyForecast
    }
}
