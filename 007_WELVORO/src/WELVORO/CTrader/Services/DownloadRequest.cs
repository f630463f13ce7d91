namespace WELVORO.CTrader.Services;

/// <summary>
/// Request payload for a cTrader historical download job.
/// </summary>
public sealed class DownloadRequest
{
    public required List<string> Symbols { get; init; }
    public required DownloadResolution Resolution { get; init; }
    public required DateTime FromDate { get; init; }
    public required DateTime ToDate { get; init; }
    /// <summary>
    /// Defaults to true, so resuming happens unless a caller sets false.
    /// </summary>
    public bool ResumeIfPossible { get; init; } = true;
}
