using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace WELVORO.Massive;

/// <summary>
/// Massive aggregate/day resolution for day-scoped REST downloads.
/// </summary>
public enum MassiveDownloadResolution
{
    Tick,
    Second,
    Minute,
    Daily,
    QuoteTick,
    /// <summary>
    /// Values are implicit, so append new members rather than reorder.
    /// </summary>
    FifteenMinute,
    Hour,
}
