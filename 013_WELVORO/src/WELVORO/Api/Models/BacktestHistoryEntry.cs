/*
 * Holds one backtest's summary as plain properties, with no logic of its own. Many members mirror
 * BacktestResultResponse, but defaults and nullability differ in places, so copying values between
 * the two types needs care.
 */
using WELVORO.Engine;

namespace WELVORO.Api.Models;

/// <summary>
/// One backtest in the job history: the run's request and summary figures, written beside its
/// stored result and read back when the result itself is not loaded.
/// </summary>
public sealed class BacktestHistoryEntry
{
    /// <summary>
    /// Id, Status and Algorithm default to empty strings rather than null.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string? Error { get; init; }
    public string Algorithm { get; init; } = string.Empty;
    public List<BacktestInstrumentRequest> Instruments { get; init; } = [];
    public string? PrimaryInstrumentId { get; init; }
    public List<BacktestExecutionAccountRequest> ExecutionAccounts { get; init; } = [];
    /// <summary>
    /// MarginSchedules may be null, while the other lists start out empty.
    /// </summary>
    public List<BacktestMarginScheduleRequest>? MarginSchedules { get; init; }
    /// <summary>
    /// Defaults to an empty string here, whereas BacktestResultResponse defaults to "Native"; an
    /// entry built without it does not carry that default.
    /// </summary>
    public string PortfolioReportingCurrency { get; init; } = string.Empty;
    public List<BacktestCurrencyConversionRouteRequest> CurrencyConversionRoutes { get; init; } = [];
    public List<BacktestExecutionAccountResult> ExecutionAccountResults { get; init; } = [];
    /// <summary>
    /// Parameter values are typed as object, so their run-time types depend on whoever fills or
    /// reads the entry.
    /// </summary>
    public Dictionary<string, object>? Parameters { get; init; }
    public DateTime BacktestStartDate { get; init; }
    public DateTime BacktestEndDate { get; init; }
    public decimal StartingEquity { get; init; }
    public decimal FinalEquity { get; init; }
    public decimal TotalReturnPct { get; init; }
    public decimal MaxDrawdownPct { get; init; }
    public BacktestCapitalUsageMetrics? CapitalUsageMetrics { get; init; }
    public decimal TimeWeightedTradeProfit { get; init; }
    public decimal TotalSwaps { get; init; }
    public decimal LongSwaps { get; init; }
    public decimal ShortSwaps { get; init; }
    public int TotalTrades { get; init; }
    /// <summary>
    /// Nullable here, while BacktestResultResponse always holds a decimal, so an entry can record
    /// that no value was set.
    /// </summary>
    public decimal? ProfitFactor { get; init; }
    public string? RunningOn { get; init; }
    public string? RemoteJobId { get; init; }
    public bool StoppedEarly { get; init; }
    public string? StopReason { get; init; }
    public DateTime? StoppedAt { get; init; }
    /// <summary>
    /// ArtifactStoreLength and ArtifactStoreSha256 are both optional and nothing in this type keeps
    /// them consistent with each other.
    /// </summary>
    public long? ArtifactStoreLength { get; init; }
    public string? ArtifactStoreSha256 { get; init; }
    /// <summary>
    /// Null and empty are distinct states for EquitySparkline.
    /// </summary>
    public List<decimal>? EquitySparkline { get; init; }
}
