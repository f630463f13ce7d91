/*
 * A runnable that also exposes the IClock it keeps time with.
 */
namespace welvoro.model.com.utility
{
    public interface ITimeKeepingRunnable : IRunnable
    {
        IClock GetClock();
    }
}
