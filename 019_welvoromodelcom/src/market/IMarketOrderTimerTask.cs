using welvoro.model.com.utility;

namespace welvoro.model.com.market
{
    /// <summary>
    /// A runnable the market schedules for a market order, run when the order's time is up.
    /// </summary>
    public interface IMarketOrderTimerTask : IRunnable
    {
    }
}
