namespace welvoro.model.api.com.financial.marketdata.marketevent
{
    /// <summary>
    /// A clock tick of the simulation, carrying only its timestamp.
    /// </summary>
    public interface IHeartbeatEvent : AMMarketEvent
    {
    }
}
