/*
 * Plain data types for Alpaca downloads: a request with symbols, resolution, date range and
 * parallelism; a summary result with error and quote-discard maps; progress events; and a security
 * master result. They hold no behaviour beyond default values and one computed total.
 */
using WELVORO.Core.Models;

namespace WELVORO.Alpaca;

public sealed class AlpacaDownloadRequest
{
    /// <summary>
    /// This is not required, so if left unset it keeps the type's default value.
    /// </summary>
    public AssetClass AssetClass { get; init; }
    public required List<string> Symbols { get; init; }
    public required AlpacaDownloadResolution Resolution { get; init; }
    public required DateTime FromDate { get; init; }
    public required DateTime ToDate { get; init; }
    public bool ResumeIfPossible { get; init; } = true;
    public int MaxDegreeOfParallelism { get; init; } = 1;
}

public sealed class AlpacaDownloadResult
{
    public bool Success { get; init; }
    public int TotalSymbols { get; init; }
    public int SuccessfulSymbols { get; init; }
    public long TotalBars { get; init; }
    public Dictionary<string, string> Errors { get; init; } = [];
    public Dictionary<string, AlpacaQuoteDiscardCounts> QuoteDiscards { get; init; } = [];
}

public sealed class AlpacaQuoteDiscardCounts
{
    public long NonPositivePrice { get; init; }
    public long CrossedPrice { get; init; }
    /// <summary>
    /// Derived sum, so 3 non-positive and 2 crossed give 5.
    /// </summary>
    public long Total => NonPositivePrice + CrossedPrice;
}

public sealed class AlpacaDownloadProgressEvent
{
    public string Symbol { get; init; } = string.Empty;
    public AlpacaDownloadResolution Resolution { get; init; }
    public int CompletedSymbols { get; init; }
    public int AttemptedSymbols { get; init; }
    public int FailedSymbols { get; init; }
    /// <summary>
    /// It has no initializer, so it is null unless set, unlike the result's Errors.
    /// </summary>
    public Dictionary<string, string> Errors { get; init; }
    public int TotalSymbols { get; init; }
    public long BarsDownloaded { get; init; }
}

public sealed class AlpacaSecurityMasterResult
{
    public bool Success { get; init; }
    public int SymbolCount { get; init; }
    public string SymbolsPath { get; init; } = string.Empty;
    public string SchedulePath { get; init; } = string.Empty;
    public string CorporateActionsFolder { get; init; } = string.Empty;
    /// <summary>
    /// It is null unless set, unlike the other string properties, which default to empty.
    /// </summary>
    public string Error { get; init; }
}
