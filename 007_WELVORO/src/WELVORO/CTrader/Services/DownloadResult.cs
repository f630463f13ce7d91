using System.Collections.Generic;

namespace WELVORO.CTrader.Services;

/// <summary>
/// Init-only summary of a download run: success flag, symbol counts, total bars and string-keyed
/// errors.
/// </summary>
public sealed class DownloadResult
{
    public bool Success { get; init; }
    public int TotalSymbols { get; init; }
    public int SuccessfulSymbols { get; init; }
    public long TotalBars { get; init; }
    /// <summary>
    /// Starts empty rather than null when no errors are set.
    /// </summary>
    public Dictionary<string, string> Errors { get; init; } = [];
}
