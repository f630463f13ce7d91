namespace WELVORO.CTrader.Models;

/// <summary>
/// Progress tracking for a single symbol/timeframe download operation.
/// </summary>
public sealed class DownloadProgress
{
    public string Symbol { get; set; } = string.Empty;
    public string Resolution { get; set; } = string.Empty;
    public DateTime LastDownloadedDate { get; set; }
    public DateTime? RequestedEndDate { get; set; }
    public DownloadStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Aggregated download state for a specific cTrader account.
/// </summary>
public sealed class AccountDownloadState
{
    public long AccountId { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    public Dictionary<string, DownloadProgress> Downloads { get; set; } = new();

    /// <summary>
    /// Builds the Downloads dictionary key, e.g. GetKey("EURUSD", "M1") gives "EURUSD|M1". Lookups
    /// match only with the same casing used when storing, since the default comparer is used.
    /// </summary>
    public static string GetKey(string symbol, string resolution) => $"{symbol}|{resolution}";
}
