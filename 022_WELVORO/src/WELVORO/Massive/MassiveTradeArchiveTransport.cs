namespace WELVORO.Massive;

/// <summary>
/// Controls which Massive API path the trade archive service uses to download bars/day aggregates.
/// </summary>
public enum MassiveTradeArchiveTransport
{
    /// <summary>
    /// Download aggregates from flat files.
    /// </summary>
    FlatFiles,

    /// <summary>
    /// Download bars/day aggregates via day-scoped REST requests only.
    /// </summary>
    DayScopedRest,
}
