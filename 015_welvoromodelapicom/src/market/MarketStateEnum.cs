using System;


namespace welvoro.model.api.com.market
{

    /// <summary>
    /// Lifecycle of a market: Starting, Running, Stopping, Stopped.
    /// </summary>
    [Serializable]
    public enum MarketStateEnum
    {
        Starting,
        Running,
        Stopping,
        Stopped
    }
}
