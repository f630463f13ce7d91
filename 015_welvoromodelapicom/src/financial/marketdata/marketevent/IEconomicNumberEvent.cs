/*
 * A market event for a released economic figure, with its country, expected impact, and consensus,
 * previous and actual numbers.
 */
namespace welvoro.model.api.com.financial.marketdata.marketevent
{
    public interface IEconomicNumberEvent : AMMarketEvent
    {
        string EventName { get; }
        string EventCountry { get; }
        int ExpectedImpact { get; }
        double ConsensusNumber { get; }
        double PreviousNumber { get; }
        double ActualNumber { get; }
    }
}
