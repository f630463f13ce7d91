/*
 * Shapes a walk-forward run for three readers: the full stored result, a progress view, and a
 * history list entry. All three repeat the run's instruments, accounts, margin schedules, currency
 * routes and purge gap. Status and mode are carried as strings rather than enums. Summary metrics
 * are nullable, so a metric that was never set stays null instead of reading as zero.
 */
namespace WELVORO.Api.Models;

/// <summary>A walk-forward run as stored: its request, windows, summary metrics and outcome.</summary>
public sealed record WalkForwardResultResponse
{
    public required string Id { get; init; }
    /// <summary>
    /// The default comes from nameof, so it is the member name Pending and follows a rename of that
    /// member.
    /// </summary>
    public string Status { get; init; } = nameof(WalkForwardJobStatus.Pending);
    public WalkForwardRequest? Request { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string? Error { get; init; }
    public string Algorithm { get; init; } = string.Empty;
    public List<BacktestInstrumentRequest> Instruments { get; init; } = [];
    public string? PrimaryInstrumentId { get; init; }
    public List<BacktestExecutionAccountRequest> ExecutionAccounts { get; init; } = [];
    public List<BacktestMarginScheduleRequest> MarginSchedules { get; init; } = [];
    /// <summary>
    /// Native is the default reporting currency text; the status and history shapes carry the same
    /// default, so changing it means changing all three.
    /// </summary>
    public string PortfolioReportingCurrency { get; init; } = "Native";
    public List<BacktestCurrencyConversionRouteRequest> CurrencyConversionRoutes { get; init; } = [];
    public int PurgeGapDays { get; init; }
    /// <summary>
    /// Null means the request carries no inner validation settings.
    /// </summary>
    public WalkForwardInnerValidationConfig? InnerValidation { get; init; }
    public int? MinimumInSampleTrades { get; init; }
    public DateTime AnalysisStartDate { get; init; }
    public DateTime AnalysisEndDate { get; init; }
    /// <summary>
    /// The default is the member name Anchored, taken with nameof like Status.
    /// </summary>
    public string Mode { get; init; } = nameof(WalkForwardMode.Anchored);
    /// <summary>
    /// The target metric and strategy are enums here, while the history entry keeps the target
    /// metric as a string.
    /// </summary>
    public OptimizationTarget TargetMetric { get; init; }
    public OptimizationStrategy OptimizationStrategy { get; init; }
    /// <summary>
    /// Total, completed and failed windows are stored as three independent counts; nothing here
    /// derives one from the others.
    /// </summary>
    public int TotalWindows { get; init; }
    public int CompletedWindows { get; init; }
    public int FailedWindows { get; init; }
    public List<WalkForwardWindow> Windows { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    public string? DeepLinkUrl { get; init; }
    /// <summary>
    /// A null metric means it was not set, which is different from a real zero; averages, extremes,
    /// degradation and the stitched return all follow this rule.
    /// </summary>
    public double? AverageInSampleMetric { get; init; }
    public double? AverageOutOfSampleMetric { get; init; }
    public double? RobustnessScore { get; init; }
    public double? WorstOutOfSampleMetric { get; init; }
    public double? BestOutOfSampleMetric { get; init; }
    public double? MetricDegradationPercent { get; init; }
    public double? StitchedOutOfSampleReturnPct { get; init; }
    public string? BatchId { get; init; }
    public string? BatchName { get; init; }
}

/// <summary>Progress of a walk-forward run, live or read back from storage.</summary>
public sealed record WalkForwardStatusResponse
{
    public required string Id { get; init; }
    /// <summary>
    /// Status and Mode default to Pending and Anchored, as in the stored result.
    /// </summary>
    public string Status { get; init; } = nameof(WalkForwardJobStatus.Pending);
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string Algorithm { get; init; } = string.Empty;
    public List<BacktestInstrumentRequest> Instruments { get; init; } = [];
    public string? PrimaryInstrumentId { get; init; }
    public List<BacktestExecutionAccountRequest> ExecutionAccounts { get; init; } = [];
    public List<BacktestMarginScheduleRequest> MarginSchedules { get; init; } = [];
    public string PortfolioReportingCurrency { get; init; } = "Native";
    public List<BacktestCurrencyConversionRouteRequest> CurrencyConversionRoutes { get; init; } = [];
    public int PurgeGapDays { get; init; }
    public WalkForwardInnerValidationConfig? InnerValidation { get; init; }
    public int? MinimumInSampleTrades { get; init; }
    public string Mode { get; init; } = nameof(WalkForwardMode.Anchored);
    /// <summary>
    /// CurrentWindow and TotalWindows are plain counts. ProgressPercent is a double with no range
    /// enforced in this type.
    /// </summary>
    public int CurrentWindow { get; init; }
    public int TotalWindows { get; init; }
    public string? CurrentPhase { get; init; }
    public double ProgressPercent { get; init; }
    public string? Error { get; init; }
    public double? AverageOutOfSampleMetric { get; init; }
    public double? RobustnessScore { get; init; }
    /// <summary>
    /// Per-window artifact records, empty until they are filled in.
    /// </summary>
    public List<WalkForwardWindowArtifactsDto> WindowArtifacts { get; init; } = [];
}

/// <summary>One walk-forward run in the job history.</summary>
public sealed record WalkForwardHistoryEntry
{
    public required string Id { get; init; }
    /// <summary>
    /// Unlike the other two shapes, the history entry defaults Status, Mode and TargetMetric to
    /// empty strings, so an unset entry shows no Pending or Anchored.
    /// </summary>
    public string Status { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string? Error { get; init; }
    public string Algorithm { get; init; } = string.Empty;
    public List<BacktestInstrumentRequest> Instruments { get; init; } = [];
    public string? PrimaryInstrumentId { get; init; }
    public List<BacktestExecutionAccountRequest> ExecutionAccounts { get; init; } = [];
    public List<BacktestMarginScheduleRequest> MarginSchedules { get; init; } = [];
    public string PortfolioReportingCurrency { get; init; } = "Native";
    public List<BacktestCurrencyConversionRouteRequest> CurrencyConversionRoutes { get; init; } = [];
    public int PurgeGapDays { get; init; }
    public string Mode { get; init; } = string.Empty;
    public int TotalWindows { get; init; }
    public int CompletedWindows { get; init; }
    public int FailedWindows { get; init; }
    public double? AverageOutOfSampleMetric { get; init; }
    public double? RobustnessScore { get; init; }
    /// <summary>
    /// This is text here, not the OptimizationTarget enum used by the stored result.
    /// </summary>
    public string TargetMetric { get; init; } = string.Empty;
    public DateTime AnalysisStartDate { get; init; }
    public DateTime AnalysisEndDate { get; init; }
    public double? StitchedOutOfSampleReturnPct { get; init; }
    /// <summary>
    /// Data resolution and feed id exist only on the history entry and may be null.
    /// </summary>
    public string? DataResolution { get; init; }
    public string? DataFeedId { get; init; }
    public string? BatchId { get; init; }
    public string? BatchName { get; init; }
}

/// <summary>
/// Job states. The response shapes hold these as member-name strings, so renaming a member changes
/// the default text they carry.
/// </summary>
public enum WalkForwardJobStatus
{
    Pending,
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled
}
