/*
 * A runnable market task that carries its own delay as a long.
 */
using welvoro.model.com.utility;

namespace welvoro.model.com.market
{

    public interface IMarketTimerTask : IRunnable
    {
        long DelayMs { get; }
    }




}
