/*
 * A market event carrying one named numeric value.
 */
namespace welvoro.model.api.com.financial.marketdata.marketevent
{
    public interface ICompanyFundamentalEvent : AMMarketEvent
    {
        string EventName { get; }
        double EventValue { get; }
    }
}
