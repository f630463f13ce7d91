using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// Request to run a walk-forward analysis: the backtest inputs shared with a plain backtest, the
/// parameter ranges optimized on each in-sample window, and how the span is cut into windows.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WalkForwardRequest
{
    public string Algorithm { get; init; } = string.Empty;
    public string? Folder { get; init; }
    public List<BacktestInstrumentRequest> Instruments { get; init; } = new();
    public string? PrimaryInstrumentId { get; init; }
    public List<BacktestExecutionAccountRequest> ExecutionAccounts { get; init; } = new();
    public List<BacktestMarginScheduleRequest> MarginSchedules { get; init; } = new();
    public string PortfolioReportingCurrency { get; init; } = "Native";
    public Dictionary<string, string>? FillStyleDefaults { get; init; }
    public List<BacktestCurrencyConversionRouteRequest> CurrencyConversionRoutes { get; init; } = new();
    public DateTime StartDate { get; init; }
    public DateTime EndDate { get; init; }
    public List<ParameterRange> Parameters { get; init; } = new();
    public Dictionary<string, object> FixedParameters { get; init; } = new();
    public OptimizationTarget TargetMetric { get; init; } = OptimizationTarget.SharpeRatio;
    public OptimizationStrategy OptimizationStrategy { get; init; } = OptimizationStrategy.BruteForce;
    public GridSearchConfig? GridSearchConfig { get; init; }
    public GeneticAlgorithmConfig? GeneticConfig { get; init; }
    public int MaxDegreeOfParallelism { get; init; } = Math.Max(1, Environment.ProcessorCount);
    public int WarmupDays { get; init; }
    public decimal? MaxDrawdownStopPct { get; init; }
    public decimal? MaxDrawdownFromStartPct { get; init; }
    public string? RunOn { get; init; }
    public string? AlgorithmDispatchMode { get; init; }
    public int? IndicatorHistoryDepth { get; init; }
    public int? SimulationSeed { get; init; }
    public DateTime? SimulationStartTimeUtc { get; init; }
    public string? FuturesAutoRoll { get; init; }
    public string? ContinuousRollHandling { get; init; }
    public string? ContinuousPriceMode { get; init; }
    public BacktestTerminalPositionHandlingRequest? TerminalPositionHandling { get; init; }

    /// <summary>Anchored windows all start at StartDate; rolling windows slide by StepSizeDays.</summary>
    public WalkForwardMode Mode { get; init; }
    public int NumberOfWindows { get; init; } = 5;
    public double InSampleRatio { get; init; } = 0.7;
    public int? WindowSizeDays { get; init; }
    public int? StepSizeDays { get; init; }
    public int PurgeGapDays { get; init; }
    public WalkForwardInnerValidationConfig? InnerValidation { get; init; }
    public int? MinimumInSampleTrades { get; init; }
}

public enum WalkForwardMode
{
    Anchored,
    Rolling
}

/// <summary>
/// Optional validation inside each in-sample window: its last ValidationDays are held back, a
/// shortlist of the best ShortlistSize candidates is re-tested on them, and candidates need
/// MinimumClosedTrades there.
/// </summary>
public sealed record WalkForwardInnerValidationConfig
{
    public int ValidationDays { get; init; }
    public int PurgeGapDays { get; init; }
    public int ShortlistSize { get; init; } = 5;
    public int MinimumClosedTrades { get; init; }
}
