/*
 * A clock contract giving nanosecond and millisecond readings as longs.
 */
namespace welvoro.model.com.utility
{
    public interface IClock
    {
        IClock Get();
        IClock Get(bool timeKeepingCheck);

        long GetNanoTime();

        long GetMilliTime();
    }
}
