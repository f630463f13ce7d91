using WELVORO.Api.Models;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>One closed trade as both sides are compared: direction, times, prices, quantity and gross profit.</summary>
public sealed record TradeRecord(
    string Direction,
    DateTime EntryTimeUtc,
    DateTime ExitTimeUtc,
    decimal EntryPrice,
    decimal ExitPrice,
    decimal Quantity,
    decimal GrossProfit);

/// <summary>The commission a cTrader report or symbol carries: its kind, value and whether cTrader applied it itself.</summary>
internal sealed record CommissionSettings(string Type, decimal Value, bool ApplyCommissionAutomatically);

/// <summary>
/// A cTrader symbol as a report describes it: the fitted Fox-Robot parameters of its run (the
/// positional members), and its contract, commission and swap settings.
/// </summary>
internal sealed record ComparisonKey(
    string EntryLongName,
    string EntryShortName,
    string ExitLongName,
    string ExitShortName,
    decimal ExitLongAt70Size,
    decimal SignalSlShortPips,
    decimal SignalSlLongPips,
    DayOfWeek? TradingDay,
    bool AllowRepeatedSameDaySignals,
    int CandleSeconds,
    int SlowIndicatorMinutes,
    int ExitZeroBarsBefore,
    int StartHour,
    decimal PositionSize,
    decimal CommissionPerSide,
    int EndHour,
    bool RequirePreviousBarMacdImprovement)
{
    public string Symbol { get; init; } = string.Empty;
    public string Period { get; init; } = string.Empty;
    public string BaseAsset { get; init; } = string.Empty;
    public string QuoteAsset { get; init; } = string.Empty;
    public int Digits { get; init; }
    public int PipPosition { get; init; }
    public decimal LotSize { get; init; }
    public decimal StepVolume { get; init; }
    public CommissionSettings? Commissions { get; init; }
    public decimal SwapLong { get; init; }
    public decimal SwapShort { get; init; }
    public SwapCalculationType SwapCalculationType { get; init; }
    public DayOfWeek? TripleSwapDay { get; init; }
    public int SwapPeriodHours { get; init; }
    public int SwapTimeMinutesUtc { get; init; }
    public int GracePeriods { get; init; }
    public bool WeekendSwaps { get; init; }
}

/// <summary>The files a candidate's cTrader side is read from, inside the approved roots, and their producer.</summary>
internal sealed record CTraderReportSources(
    string ReportPath,
    string ReportManifestPath,
    string AlgoPath,
    CTraderBacktestProducerIdentity Producer);

internal static class CTraderComparisonDefaults
{
    /// <summary>The one execution account a compared run holds.</summary>
    public const string ExecutionAccountId = "ctrader";
}

/// <summary>Why a comparison's trades cannot be read: the HTTP status and error code the endpoint answers.</summary>
public sealed class CTraderComparisonTradesException(int statusCode, string errorCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string ErrorCode { get; } = errorCode;
}

/// <summary>A comparison running in this process.</summary>
internal sealed class CTraderComparisonJob
{
    public string Id { get; init; } = string.Empty;
    public string Status { get; set; } = "queued";
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public int TotalCandidates { get; init; }
    public int CompletedCandidates { get; set; }
    public string? Error { get; set; }
    public List<CTraderComparisonResultRow> Results { get; } = [];
    public List<string> ArtifactPaths { get; } = [];
}

/// <summary>The coverage names of the commission rules a backtest applies.</summary>
internal static class ExecutionCommissionRuleCatalog
{
    /// <summary>One visible commission component, applied per side.</summary>
    public const string Component = "Component";
}
