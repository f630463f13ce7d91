namespace WELVORO.Massive;

/// <summary>
/// Controls which Massive API path the quote archive service uses to download quote ticks.
/// </summary>
public enum MassiveQuoteArchiveTransport
{
    /// <summary>
    /// Download bulk quote flat files.
    /// </summary>
    FlatFiles,

    /// <summary>
    /// Download quote history from Massive REST, newest first.
    /// </summary>
    NewestFirstRest,
}
