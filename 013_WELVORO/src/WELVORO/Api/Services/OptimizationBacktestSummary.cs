/*
 * Records one candidate's backtest in the form a job keeps after the full result is dropped: its
 * inputs, its ranking figures, headline statistics and an equity preview. Every member is
 * init-only, and collections default to empty rather than null, so a partly filled summary is
 * still safe to enumerate. CompareSummaries orders these summaries by Success, then
 * TargetMetricValue, then BacktestId.
 */
using WELVORO.Api.Models;
using WELVORO.Engine;

namespace WELVORO.Api.Services;

/// <summary>
/// One optimization candidate's backtest as a job keeps it: its parameters and inputs, its ranking
/// figures, and the result's headline numbers with a preview of its equity curve.
/// </summary>
public sealed record OptimizationBacktestSummary
{
    /// <summary>
    /// Defaults to an empty string. It is the final tie-breaker when two summaries have equal
    /// success and metric.
    /// </summary>
    public string BacktestId { get; init; } = string.Empty;
    public Dictionary<string, object> Parameters { get; init; } = new();
    public Dictionary<string, object> EffectiveParameters { get; init; } = new();
    public List<BacktestInstrumentRequest> Instruments { get; init; } = new();
    public string? PrimaryInstrumentId { get; init; }
    public List<BacktestExecutionAccountRequest> ExecutionAccounts { get; init; } = new();
    public List<BacktestMarginScheduleRequest> MarginSchedules { get; init; } = new();
    public string PortfolioReportingCurrency { get; init; } = "Native";
    public BacktestRunManifest? RunManifest { get; init; }
    /// <summary>
    /// A null or non-finite value ranks below every finite value of a successful run when summaries
    /// are ordered.
    /// </summary>
    public double? TargetMetricValue { get; init; }
    public double? SelectionMetricValue { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
    public long ExecutionTimeMs { get; init; }
    /// <summary>
    /// Empty unless the run produced warnings; never null by default.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public decimal TotalReturnPct { get; init; }
    public decimal MaxDrawdownPct { get; init; }
    public BacktestCapitalUsageMetrics? CapitalUsageMetrics { get; init; }
    public decimal TimeWeightedTradeProfit { get; init; }
    public decimal WinRate { get; init; }
    public decimal ProfitFactor { get; init; }
    public decimal TotalSwaps { get; init; }
    public decimal LongSwaps { get; init; }
    public decimal ShortSwaps { get; init; }
    public int TotalTrades { get; init; }
    /// <summary>
    /// Holds only a preview of the curve, not necessarily every point of the full result.
    /// </summary>
    public List<EquityPointDto> EquityCurve { get; init; } = new();
    public decimal FinalEquity { get; init; }
    public decimal StartingEquity { get; init; }
    public int WinningTrades { get; init; }
    public int LosingTrades { get; init; }
    public decimal AverageWin { get; init; }
    public decimal AverageLoss { get; init; }
    /// <summary>
    /// StoppedEarly, StopReason, StoppedAt and StoppedOut describe a run that ended before its
    /// period's end; StopReason and StoppedAt stay null otherwise.
    /// </summary>
    public bool StoppedEarly { get; init; }
    public string? StopReason { get; init; }
    public DateTime? StoppedAt { get; init; }
    public bool StoppedOut { get; init; }
}
