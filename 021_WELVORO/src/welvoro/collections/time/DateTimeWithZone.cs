using System;

namespace welvoro.collections.time
{
    /// <summary>
    /// A wall-clock time read in a given time zone, with its universal time.
    /// </summary>
    public class DateTimeWithZone
    {
        public DateTimeWithZone(DateTime localTime, TimeZoneInfo timeZone)
        {
            TimeZone = timeZone;
            LocalTime = DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified);
            UniversalTime = TimeZoneInfo.ConvertTimeToUtc(LocalTime, timeZone);
        }

        public DateTime UniversalTime { get; }

        public TimeZoneInfo TimeZone { get; }

        public DateTime LocalTime { get; }
    }
}
