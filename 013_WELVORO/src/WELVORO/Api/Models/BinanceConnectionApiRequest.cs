namespace WELVORO.Api.Models;

/// <summary>
/// Connection overrides for the Binance data routes. Each value left null falls back to the
/// configured Binance section; ProfileId picks demo, paper or live.
/// </summary>
public class BinanceConnectionApiRequest
{
    public string? ProfileId { get; init; }
    public bool? IsDemo { get; init; }
    public string? ApiKey { get; init; }
    public string? ApiSecret { get; init; }
    public string? BaseUrl { get; init; }
}

/// <summary>Body of the Binance download route (POST {prefix}/download).</summary>
public sealed class BinanceDownloadApiRequest : BinanceConnectionApiRequest
{
    public List<string> Symbols { get; init; } = [];
    public string Resolution { get; init; } = string.Empty;
    public DateTime FromDate { get; init; }
    public DateTime ToDate { get; init; }
    public int MaxDegreeOfParallelism { get; init; } = 1;
    public bool ResumeIfPossible { get; init; } = true;
}

/// <summary>Body of the Binance security master download; no symbols means every symbol.</summary>
public sealed class BinanceSecurityMasterApiRequest : BinanceConnectionApiRequest
{
    public List<string>? Symbols { get; init; }
}
