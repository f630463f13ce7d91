/*
 * Narrows a time range to whole milliseconds, rounding the start up and the exclusive end down to
 * the last millisecond before it; null means nothing remains.
 */
using System;

namespace App.Collections;

internal static class MillisecondBounds
{
    internal static (DateTime Start, DateTime End)? AlignToMilliseconds(DateTime start, DateTime end)
    {
        if (end <= start)
            return null;

        // With 10,000 ticks per millisecond, start 10,001 becomes 20,000 and end 30,000 becomes
        // 20,000, leaving one millisecond; results are tagged Utc whatever the input kind.
        var utcStart = (start.Ticks + TimeSpan.TicksPerMillisecond - 1) / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond;
        var raw = (end.Ticks - 1) / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond;
        return utcStart > raw
            ? null
            : (new DateTime(utcStart, DateTimeKind.Utc), new DateTime(raw, DateTimeKind.Utc));
    }
}
