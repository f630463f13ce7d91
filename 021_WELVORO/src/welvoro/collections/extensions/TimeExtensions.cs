/*
 * Lets a double count of seconds or minutes use extension-call syntax, forwarding unchanged to
 * Time.SecToMillis and Time.MinToMillis.
 */
using welvoro.collections.time;

namespace welvoro.collections.extensions
{
    public static class TimeExtensions
    {
        public static long SecToMillis(this double secs) => Time.SecToMillis(secs);

        public static long MinToMillis(this double mins) => Time.MinToMillis(mins);
    }
}
