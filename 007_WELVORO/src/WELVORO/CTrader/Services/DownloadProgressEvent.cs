/*
 * Init-only progress snapshot for a download: current symbol, resolution, symbols completed out of
 * total, bars downloaded and current date.
 */
namespace WELVORO.CTrader.Services;

public sealed class DownloadProgressEvent
{
    public string Symbol { get; init; } = string.Empty;
    public DownloadResolution Resolution { get; init; }
    public int CompletedSymbols { get; init; }
    public int TotalSymbols { get; init; }
    public long BarsDownloaded { get; init; }
    public string CurrentDate { get; init; }
}
