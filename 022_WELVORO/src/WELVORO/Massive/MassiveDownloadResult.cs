using System.Collections.Generic;

namespace WELVORO.Massive;

/// <summary>
/// Represents the outcome of a Massive API download operation.
/// Aggregates results from all attempted symbol downloads.
/// </summary>
public sealed class MassiveDownloadResult
{
    /// <summary>
    /// Gets a value indicating whether the download succeeded.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Gets the total number of symbols that were attempted to download.
    /// </summary>
    public int TotalSymbols { get; init; }

    /// <summary>
    /// Gets the number of symbols that downloaded successfully.
    /// </summary>
    public int SuccessfulSymbols { get; init; }

    /// <summary>
    /// Gets the total count of price bars downloaded across all symbols.
    /// </summary>
    public long TotalBars { get; init; }

    /// <summary>
    /// Gets a dictionary mapping failed ticker symbols to their error messages.
    /// </summary>
    public Dictionary<string, string> Errors { get; init; } = [];
}
