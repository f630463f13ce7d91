using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVORO.Optimization.Portfolio;

/// <summary>
/// Hard constraints defining a feasible portfolio composition.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PortfolioConstraintSet
{
    /// <summary>
    /// Minimum number of strategies with positive weight in the portfolio.
    /// </summary>
    [JsonRequired]
    public int MinActiveStrategies { get; init; }

    /// <summary>
    /// Maximum number of strategies with positive weight in the portfolio.
    /// </summary>
    [JsonRequired]
    public int MaxActiveStrategies { get; init; }

    /// <summary>
    /// Maximum allocation assigned to any single strategy. Range: (0, 1].
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public decimal? MaxSingleStrategyWeight { get; init; }

    /// <summary>
    /// Maximum tolerated portfolio drawdown, expressed as a fraction of starting
    /// equity (e.g. 0.30 for 30%).
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public decimal? MaxDrawdownPct { get; init; }

    /// <summary>
    /// Maximum tolerated asset-equity jump within a single trade.
    /// Range: (0, 1].
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public decimal? MaxEquityJumpPct { get; init; }

    /// <summary>
    /// Percentile (0–100) used to identify equity jump outlier trades when
    /// <see cref="MaxEquityJumpPct"/> is set.
    /// </summary>
    [JsonRequired]
    public double EquityJumpPercentile { get; init; }

    /// <summary>
    /// Maximum gross exposure: sum of absolute position sizes across active strategies.
    /// Range: (0, 1] (e.g. 1.0 = no leverage).
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public decimal? MaxGrossExposure { get; init; }

    /// <summary>
    /// Maximum net exposure: absolute difference between long and short position sizes.
    /// Range: [0, 1] (0 = fully market-neutral).
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public decimal? MaxNetExposure { get; init; }

    /// <summary>
    /// Maximum allowed pairwise return correlation between any two active strategies.
    /// Range: (0, 1] (1 = no limit).
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public decimal? MaxPairwiseCorrelation { get; init; }

    /// <summary>
    /// Number of trailing calendar days used to compute pairwise return correlation.
    /// </summary>
    [JsonRequired]
    public int CorrelationWindowDays { get; init; }

    /// <summary>
    /// Maximum allowed portfolio turnover per rebalance, expressed as the sum of absolute
    /// weight changes across all strategies. Range: (0, 2].
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public decimal? MaxTurnover { get; init; }
}

/// <summary>
/// Weights defining the multi-objective fitness function used to rank
/// portfolio candidates.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PortfolioFitnessDefinition
{
    /// <summary>
    /// Every weight is required and has no fallback, so a file must write each one, even a zero.
    /// Any key not declared here fails deserialization.
    /// </summary>
    [JsonRequired]
    public double ReturnWeight { get; init; }

    [JsonRequired]
    public double DrawdownPenaltyWeight { get; init; }

    [JsonRequired]
    public double JumpPenaltyWeight { get; init; }

    [JsonRequired]
    public double DiversityWeight { get; init; }

    [JsonRequired]
    public double ProfitFactorWeight { get; init; }

    [JsonRequired]
    public double WinRateWeight { get; init; }

    [JsonRequired]
    public double TimeWeightedTradeProfitWeight { get; init; }

    /// <summary>
    /// The JSON key is "rollingStabilityWeight", not the property name. Renaming the property
    /// leaves the wire name unchanged. Changing the attribute breaks existing files, because
    /// unknown keys are rejected.
    /// </summary>
    [JsonPropertyName("rollingStabilityWeight")]
    [JsonRequired]
    public double RobustnessWeight { get; init; }

    [JsonRequired]
    public double TradeCountWeight { get; init; }

    /// <summary>
    /// Minimum total trades used together with <see cref="TradeCountWeight"/>.
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public int? MinTotalTrades { get; init; }

    [JsonRequired]
    public double EquityLinearityWeight { get; init; }

    [JsonRequired]
    public double WeightConcentrationPenaltyWeight { get; init; }

    /// <summary>
    /// The key must be present, but its value may be null. The Never ignore condition keeps a null
    /// written out, so output read back still passes the required check.
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public double? MaxWeightConcentration { get; init; }

    [JsonRequired]
    public double InfeasiblePenalty { get; init; }
}

/// <summary>
/// Parameters controlling the portfolio weight search.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PortfolioSearchConfig
{
    /// <summary>
    /// All search settings are required, with no defaults. Every value must be spelled out in the
    /// JSON.
    /// </summary>
    [JsonRequired]
    public int PopulationSize { get; init; }

    [JsonRequired]
    public int MaxGenerations { get; init; }

    /// <summary>
    /// Hard cap on total candidate evaluations.
    /// </summary>
    [JsonRequired]
    public int MaxEvaluations { get; init; }

    [JsonRequired]
    public int EliteCount { get; init; }

    /// <summary>
    /// Range: [0, 1].
    /// </summary>
    [JsonRequired]
    public double MutationRate { get; init; }

    /// <summary>
    /// Range: [0, 1].
    /// </summary>
    [JsonRequired]
    public double CrossoverRate { get; init; }

    [JsonRequired]
    public int TournamentSize { get; init; }

    [JsonRequired]
    public int MaxDegreeOfParallelism { get; init; }

    /// <summary>
    /// Maximum number of search nodes expanded when searching for a feasible
    /// starting weight.
    /// </summary>
    [JsonRequired]
    public int FeasibilitySearchNodeBudget { get; init; }
}

/// <summary>
/// All six keys are required and unknown keys are rejected, so a partial or misspelled robustness
/// block fails to load.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class RobustnessConfig
{
    /// <summary>
    /// This empty default only applies to objects built in code. JSON input must still supply the
    /// key.
    /// </summary>
    [JsonRequired]
    public string Method { get; init; } = string.Empty;

    /// <summary>
    /// The wire name is "burnInDays". Files keep that key even though the property is named
    /// InSampleDays.
    /// </summary>
    [JsonPropertyName("burnInDays")]
    [JsonRequired]
    public int InSampleDays { get; init; }

    /// <summary>
    /// The wire name is "evaluationWindowDays". Renaming OutOfSampleDays leaves the JSON key
    /// unchanged.
    /// </summary>
    [JsonPropertyName("evaluationWindowDays")]
    [JsonRequired]
    public int OutOfSampleDays { get; init; }

    [JsonRequired]
    public int StepDays { get; init; }

    [JsonRequired]
    public int MinWindows { get; init; }

    /// <summary>
    /// Set to true explicitly to enable walk-forward evaluation.
    /// </summary>
    [JsonRequired]
    public bool Enabled { get; init; }
}

/// <summary>
/// Rough pre-flight estimate of the scale of an optimization run.
/// </summary>
public sealed class PortfolioOptimizationEstimate
{
    /// <summary>
    /// Estimated number of weight-vector candidates.
    /// </summary>
    public int EstimatedCandidates { get; init; }

    /// <summary>
    /// Estimated total number of strategy evaluations.
    /// </summary>
    public int EstimatedStrategyEvaluations { get; init; }

    public int MaxDegreeOfParallelism { get; init; }

    /// <summary>
    /// Rough estimate of the wall-clock time of the run.
    /// </summary>
    public TimeSpan EstimatedDuration { get; init; }
}

/// <summary>
/// Result returned when a portfolio optimization is started.
/// </summary>
public sealed class PortfolioOptimizationStartResponse
{
    /// <summary>
    /// The C# required modifier forces Id, Status and StartedAtUtc into every object initializer.
    /// Unlike the settings types, this class carries no JSON member-handling or required attributes
    /// of its own.
    /// </summary>
    public required string Id { get; init; }
    public required PortfolioJobStatus Status { get; init; }
    public required DateTime StartedAtUtc { get; init; }
    public int TotalCandidates { get; init; }

    /// <summary>
    /// Hostname:port of the API instance that owns execution of this job.
    /// </summary>
    public string? RunningOn { get; init; }
}

/// <summary>
/// Status of an in-progress or completed portfolio optimization.
/// </summary>
public sealed class PortfolioOptimizationStatusResponse
{
    /// <summary>
    /// Id, Status and StartedAtUtc are compile-time required, while the remaining members are
    /// optional. CompletedAtUtc and Error are nullable.
    /// </summary>
    public required string Id { get; init; }
    public required PortfolioJobStatus Status { get; init; }
    public required DateTime StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public double ProgressPercent { get; init; }
    public int CompletedCandidates { get; init; }
    public int TotalCandidates { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Hostname:port of the API instance that owns execution of this job.
    /// </summary>
    public string? RunningOn { get; init; }
}

/// <summary>
/// Summary of a portfolio optimization job with its best candidate.
/// </summary>
public sealed class PortfolioOptimizationHistoryEntry
{
    /// <summary>
    /// Only Id, Status and StartedAtUtc must be set. The best-candidate fields are nullable, so an
    /// entry can be built without any best candidate or strategy list.
    /// </summary>
    public required string Id { get; init; }
    public required PortfolioJobStatus Status { get; init; }
    public required DateTime StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public string? Error { get; init; }
    public int CompletedCandidates { get; init; }
    public int TotalCandidates { get; init; }
    public string? BestCandidateId { get; init; }
    public double? BestFitnessScore { get; init; }
    public decimal? BestReturnPct { get; init; }
    public decimal? BestDrawdownPct { get; init; }
    public List<string>? StrategyIds { get; init; }
}

/// <summary>
/// Progress event for a portfolio optimization job.
/// </summary>
public sealed class PortfolioOptimizationProgress
{
    /// <summary>
    /// JobId and Status must be set on every event. BestCandidate is nullable, so an event can be
    /// sent without a best candidate.
    /// </summary>
    public required string JobId { get; init; }
    public required PortfolioJobStatus Status { get; init; }
    public int Generation { get; init; }
    public int CompletedCandidates { get; init; }
    public int TotalCandidates { get; init; }
    public double ProgressPercent { get; init; }
    public PortfolioCandidateResult? BestCandidate { get; init; }
}
