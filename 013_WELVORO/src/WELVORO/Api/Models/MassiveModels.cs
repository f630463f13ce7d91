namespace WELVORO.Api.Models;

/// <summary>
/// DTO for Massive download status query.
/// </summary>
public sealed record MassiveDownloadStatusContract
{
    /// <summary>Session identifier.</summary>
    public string SessionId { get; init; } = null!;
    
    /// <summary>Download state.</summary>
    public string State { get; init; } = null!;
    
    /// <summary>Session creation timestamp.</summary>
    public DateTime CreatedAt { get; init; }
    
    /// <summary>Download completion timestamp.</summary>
    public DateTime? CompletedAt { get; init; }
    
    /// <summary>Total symbols in download.</summary>
    public int TotalSymbols { get; init; }
    
    /// <summary>Symbols processed so far.</summary>
    public int ProcessedSymbols { get; init; }
    
    /// <summary>Async fill phase.</summary>
    public string? BarsPhase { get; init; }

    /// <summary>Total aggregates written.</summary>
    public long TotalBarsDownloaded { get; init; }

    /// <summary>Aggregates non-empty dataset write count.</summary>
    public int MassiveNonEmptyParquetBatchWrites { get; init; }

    /// <summary>Distinct fetches skipped because already on disk.</summary>
    public int MassiveParquetCacheSkips { get; init; }

    /// <summary>Asset segment for fetches.</summary>
    public string Asset { get; init; } = "stocks";
    
    /// <summary>Symbols requested.</summary>
    public string Symbols { get; init; } = null!;
    
    /// <summary>Timeframes requested (comma-separated).</summary>
    public string Timeframes { get; init; } = null!;
    
    /// <summary>Per-symbol outcome.</summary>
    public Dictionary<string, string> SymbolStatuses { get; init; } = new();

    /// <summary>Per-symbol download rows for the dashboard table.</summary>
    public List<DownloadSymbolResultDto>? Results { get; init; }
}

/// <summary>
/// DTO for Alpaca download list query.
/// </summary>
public sealed record AlpacaDownloadListContract
{
    /// <summary>Session identifier.</summary>
    public string SessionId { get; init; } = null!;
    
    /// <summary>Download state.</summary>
    public string State { get; init; } = null!;
    
    /// <summary>Session creation timestamp.</summary>
    public DateTime CreatedAt { get; init; }
    
    /// <summary>Download completion timestamp.</summary>
    public DateTime? CompletedAt { get; init; }
    
    /// <summary>Total symbols in download.</summary>
    public int TotalSymbols { get; init; }
    
    /// <summary>Symbols processed so far.</summary>
    public int ProcessedSymbols { get; init; }

    /// <summary>Symbols that failed.</summary>
    public int FailedSymbols { get; init; }

    /// <summary>Fetch-level failures.</summary>
    public int FetchFailures { get; init; }

    /// <summary>Skipped re-fetches because bars were already cached.</summary>
    public long HistoricalBarCacheSkips { get; init; }

    /// <summary>Per-symbol quote discard counts.</summary>
    public Dictionary<string, WELVORO.Alpaca.AlpacaQuoteDiscardCounts>? QuoteDiscardHistogram { get; init; }

    /// <summary>Symbols requested.</summary>
    public string Symbols { get; init; } = null!;

    /// <summary>Per-symbol outcome.</summary>
    public Dictionary<string, string> SymbolStatuses { get; init; } = new();
}

/// <summary>
/// DTO for Alpaca download status query (detailed status).
/// </summary>
public sealed record AlpacaDownloadStatusContract
{
    /// <summary>Session identifier.</summary>
    public string SessionId { get; init; } = null!;
    
    /// <summary>Download state.</summary>
    public string State { get; init; } = null!;
    
    /// <summary>Session creation timestamp.</summary>
    public DateTime CreatedAt { get; init; }
    
    /// <summary>Download completion timestamp.</summary>
    public DateTime? CompletedAt { get; init; }
    
    /// <summary>Total symbols in download.</summary>
    public int TotalSymbols { get; init; }
    
    /// <summary>Symbols processed so far.</summary>
    public int ProcessedSymbols { get; init; }

    /// <summary>Symbols that failed.</summary>
    public int FailedSymbols { get; init; }

    /// <summary>Fetch/request failures.</summary>
    public int FetchFailures { get; init; }

    /// <summary>Symbols requested.</summary>
    public string Symbols { get; init; } = null!;

    /// <summary>Total bar rows fetched.</summary>
    public long TotalBarsDownloaded { get; init; }

    /// <summary>Timeframes requested.</summary>
    public string Timeframes { get; init; } = null!;

    /// <summary>Per-symbol outcome.</summary>
    public Dictionary<string, string> SymbolStatuses { get; init; } = new();

    /// <summary>Per-symbol discard histogram.</summary>
    public Dictionary<string, WELVORO.Alpaca.AlpacaQuoteDiscardCounts>? QuoteDiscardHistogram { get; init; }

    /// <summary>Per-symbol download rows for the dashboard table.</summary>
    public List<DownloadSymbolResultDto>? Results { get; init; }
}

/// <summary>
/// DTO for Crypto download list symbols.
/// </summary>
public record CryptoDownloadListContract
{
    /// <summary>Session identifier.</summary>
    public string SessionId { get; init; } = null!;
    
    /// <summary>Download state.</summary>
    public string State { get; init; } = null!;
    
    /// <summary>Session creation timestamp.</summary>
    public DateTime CreatedAt { get; init; }
    
    /// <summary>Download completion timestamp.</summary>
    public DateTime? CompletedAt { get; init; }
    
    /// <summary>Total symbols in download.</summary>
    public int TotalSymbols { get; init; }
    
    /// <summary>Symbols processed so far.</summary>
    public int ProcessedSymbols { get; init; }
    
    /// <summary>Symbols with no bars/data.</summary>
    public int FailedSymbols { get; init; }
    
    /// <summary>Symbols with no bars in the dataset range.</summary>
    public int SymbolsWithoutBars { get; init; }

    /// <summary>Symbols requested (comma-separated).</summary>
    public string Symbols { get; init; } = null!;

    /// <summary>Historical cache skips this session.</summary>
    public long HistoricalBarCacheSkips { get; init; }
    
    /// <summary>Timeframes requested (comma-separated).</summary>
    public string Timeframes { get; init; } = null!;
    
    /// <summary>Per-symbol outcome.</summary>
    public Dictionary<string, string> SymbolStatuses { get; init; } = new();
}
