using System;

namespace WELVORO.Data.Loading;

/// <summary>
/// Interval of continuity loss between two records within an AmmbStream file.
/// </summary>
public readonly record struct AmmbRecordGap(DateTime FromUtc, DateTime ToUtc)
{
    /// <summary>Wall-clock length of the gap (<c>ToUtc - FromUtc</c>).</summary>
    public TimeSpan Duration => ToUtc - FromUtc;
}
