using System;

namespace welvoro.collections.time
{
    /// <summary>
    /// Unit conversions and the simulation's clock figures; timestamps are nanoseconds since the
    /// Unix epoch in universal time.
    /// </summary>
    public static class Time
    {
        public static readonly TimeZoneInfo LocalZone_Eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

        /// <summary>A trading day is the six and a half hours from 9:30 to 16:00.</summary>
        public const double MillisPerTradingDay = 6.5 * 60 * 60 * 1000;
        public const double MillisPerTradingYear = 252 * MillisPerTradingDay;
        public const double SecondsPerTradingYear = MillisPerTradingYear / 1000;

        public static long MicrosecToNanosec(long micros) => micros * 1000;
        public static long MillisecToNanosec(long millis) => millis * 1000000;
        public static long SecToNanosec(double secs) => (long)(secs * 1000000000);
        public static long HourToNanosec(long hours) => hours * 3600 * 1000000000;
        public static long NanoToMillisec(long nanos) => nanos / 1000000;
        public static long SecToMillis(double secs) => (long)(secs * 1000);
        public static long MinToMillis(double mins) => (long)(mins * 60 * 1000);

        /// <summary>Nanoseconds since the epoch of a universal time.</summary>
        public static long NanoTime(DateTime utc) => (utc.Ticks - DateTime.UnixEpoch.Ticks) * 100;

        /// <summary>The universal time of a timestamp.</summary>
        public static DateTime NanosToDate(long nanos) => DateTime.UnixEpoch.AddTicks(nanos / 100);

        public static DateTime NanosToLocalDate(long nanos, TimeZoneInfo timeZone) => TimeZoneInfo.ConvertTimeFromUtc(NanosToDate(nanos), timeZone);

        /// <summary>The timestamp as Eastern wall-clock time, to the microsecond.</summary>
        public static string NanosToLocalString(long nanos) => NanosToLocalDate(nanos, LocalZone_Eastern).ToString("yyyy-MM-dd HH:mm:ss.ffffff");
    }
}
