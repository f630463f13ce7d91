namespace WELVORO.Massive;

/// <summary>
/// Encapsulates progress information emitted during a download operation.
/// </summary>
public sealed class MassiveDownloadProgressEvent
{
    /// <summary>
    /// Gets the ticker symbol currently being downloaded.
    /// </summary>
    public string Symbol { get; init; } = string.Empty;

    /// <summary>
    /// Gets the bar interval/resolution being downloaded.
    /// </summary>
    public MassiveDownloadResolution Resolution { get; init; }

    /// <summary>
    /// Gets the number of symbols that have finished downloading.
    /// </summary>
    public int CompletedSymbols { get; init; }

    /// <summary>
    /// Gets the total number of symbols scheduled for download.
    /// </summary>
    public int TotalSymbols { get; init; }

    /// <summary>
    /// Gets the total number of price bars downloaded so far across all symbols.
    /// </summary>
    public long BarsDownloaded { get; init; }

    /// <summary>
    /// Gets the number of periods completed for the current symbol.
    /// </summary>
    public int CompletedPeriods { get; init; }

    /// <summary>
    /// Gets the total number of periods to download for the current symbol.
    /// </summary>
    public int TotalPeriods { get; init; }

    /// <summary>
    /// Gets the label of the time period currently being processed.
    /// </summary>
    public string? CurrentPeriod { get; init; }

    /// <summary>
    /// Gets a value indicating whether the download is waiting for a lock.
    /// </summary>
    public bool WaitingForLock { get; init; }

    /// <summary>
    /// Gets a human-readable status message.
    /// </summary>
    public string? Message { get; init; }
}
