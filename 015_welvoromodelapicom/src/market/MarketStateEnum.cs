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
        Stopped,
        // The names the markets use: a logged-on market is running, a closing one is stopping
        // and a logged-out one is stopped.
        READY = Running,
        RUNNING = Running,
        CLOSED = Stopping,
        OCLOSED = Stopping,
        NOT_READY = Stopped,
        STOPPED = Stopped
    }
}
