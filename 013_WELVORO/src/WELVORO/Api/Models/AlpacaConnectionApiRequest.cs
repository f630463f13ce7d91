namespace WELVORO.Api.Models;

/// <summary>
/// Connection overrides for the Alpaca data routes. Each value left null falls back to the
/// configured Alpaca section; IsDemo defaults to paper mode.
/// </summary>
public class AlpacaConnectionApiRequest
{
    public bool? IsDemo { get; init; }
    public string? ApiKey { get; init; }
    public string? ApiSecret { get; init; }
    public string? BaseUrl { get; init; }
    public string? MarketDataBaseUrl { get; init; }
    public string? MarketDataFeed { get; init; }
    public string? MarketDataWebSocketUrl { get; init; }
    public bool? ExactHistoricalSymbols { get; init; }
    public bool? HasSipMarketDataEntitlement { get; init; }
    public bool? EnableExtendedHours { get; init; }
}

/// <summary>Body of the Alpaca download route (POST {prefix}/download).</summary>
public sealed class AlpacaDownloadApiRequest : AlpacaConnectionApiRequest
{
    public List<string> Symbols { get; init; } = [];
    public string Resolution { get; init; } = string.Empty;
    public DateTime FromDate { get; init; }
    public DateTime ToDate { get; init; }
    public int MaxDegreeOfParallelism { get; init; } = 1;
    public bool ResumeIfPossible { get; init; } = true;
}

/// <summary>Body of the Alpaca crypto custody-fee query; the dates bound the activity window.</summary>
public sealed class AlpacaCryptoFeesApiRequest : AlpacaConnectionApiRequest
{
    public DateTime? FromDate { get; init; }
    public DateTime? ToDate { get; init; }
    public int Limit { get; init; } = 1000;
}

/// <summary>Body of the Alpaca security master download; no symbols means every symbol.</summary>
public sealed class AlpacaSecurityMasterApiRequest : AlpacaConnectionApiRequest
{
    public List<string>? Symbols { get; init; }
}
