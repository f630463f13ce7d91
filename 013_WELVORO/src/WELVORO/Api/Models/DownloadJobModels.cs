namespace WELVORO.Api.Models;

/// <summary>Body of a cTrader download: the symbols, a DownloadResolution name and the dates;
/// an account id or demo flag other than the configured ones gets its own data service.</summary>
public sealed class CTraderDownloadRequest
{
    public List<string> Symbols { get; init; } = [];
    public string Resolution { get; init; } = string.Empty;
    public DateTime FromDate { get; init; }
    public DateTime ToDate { get; init; }
    public bool ResumeIfPossible { get; init; } = true;
    public long? AccountId { get; init; }
    public bool? IsDemo { get; init; }
}

/// <summary>Body of a Massive download; the enum-valued fields are names, checked by the handler.</summary>
public sealed class MassiveDownloadApiRequest
{
    public List<string> Symbols { get; init; } = [];
    public string Resolution { get; init; } = string.Empty;
    public DateTime FromDate { get; init; }
    public DateTime ToDate { get; init; }
    public bool ResumeIfPossible { get; init; } = true;
    public bool RefreshCorporateActions { get; init; } = true;
    public int MaxDegreeOfParallelism { get; init; } = 1;
    public string QuoteStorageMode { get; init; } = nameof(WELVORO.Massive.MassiveQuoteStorageMode.Full);
    public string QuoteArchiveTransport { get; init; } = nameof(WELVORO.Massive.MassiveQuoteArchiveTransport.NewestFirstRest);
    public string TradeArchiveTransport { get; init; } = nameof(WELVORO.Massive.MassiveTradeArchiveTransport.DayScopedRest);
    public bool CompactArchive { get; init; }
    public string? ArchiveCohortManifestPath { get; init; }
    public string? ArchiveCapacityPlanPath { get; init; }
}

/// <summary>A cTrader download job; its fields are written under a lock on the job.</summary>
public sealed class CTraderDownloadJob
{
    public required string Id { get; init; }
    public required string Status { get; set; }
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; set; }
    public int TotalSymbols { get; init; }
    public int CompletedSymbols { get; set; }
    public string? CurrentSymbol { get; set; }
    public long BarsDownloaded { get; set; }
    public string? Error { get; set; }
    public Dictionary<string, string>? Errors { get; set; }
    public required CTraderDownloadRequest Request { get; init; }
}

/// <summary>A Massive download job; its fields are written under a lock on the job.</summary>
public sealed class MassiveDownloadJob
{
    public required string Id { get; init; }
    public required string Status { get; set; }
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; set; }
    public int TotalSymbols { get; init; }
    public int CompletedSymbols { get; set; }
    public string? CurrentSymbol { get; set; }
    public long BarsDownloaded { get; set; }
    public int CompletedPeriods { get; set; }
    public int TotalPeriods { get; set; }
    public string? CurrentPeriod { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
    public Dictionary<string, string>? Errors { get; set; }
    public required MassiveDownloadApiRequest Request { get; init; }
    public CancellationTokenSource? CancellationSource { get; set; }
}

public sealed class CTraderSymbolInfo
{
    public string Name { get; init; } = string.Empty;
    public long SymbolId { get; init; }
}

public sealed class MassiveSymbolInfo
{
    public string Symbol { get; init; } = string.Empty;
}
