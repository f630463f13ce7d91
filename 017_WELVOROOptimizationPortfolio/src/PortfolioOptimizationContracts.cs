/*
 * Data contracts for a portfolio optimization job. They cover the whole-job result with its
 * candidates and optional best pick, one page of candidates, and the record for each candidate
 * with its scores, weights, parameters, metrics and series. Each candidate also exposes strategy
 * ids and per-strategy configurations computed from its weights and parameters, which are kept out
 * of JSON.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Optimization.Portfolio;

public sealed class PortfolioOptimizationResult
{
    public required string JobId { get; init; }
    public required PortfolioJobStatus Status { get; init; }
    public required DateTime StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public required PortfolioOptimizationRequest Request { get; init; }
    public required List<PortfolioCandidateResult> Candidates { get; init; }
    /// <summary>
    /// Nullable, so readers must check it before use.
    /// </summary>
    public PortfolioCandidateResult? BestCandidate { get; init; }
    public int CompletedCandidates { get; init; }
    public int TotalCandidates { get; init; }
    public int EvaluationLimit { get; init; }
    public string? CompletionReason { get; init; }
    public string? Error { get; init; }
}

public sealed class PortfolioCandidatePageResponse
{
    public required string JobId { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; }
    public int TotalCandidates { get; init; }
    public bool HasMore { get; init; }
    public required List<PortfolioCandidateResult> Candidates { get; init; }
}

/// <summary>
/// As a record, two candidates compare equal member by member, but the dictionary and list members
/// compare by reference, not by content.
/// </summary>
public sealed record PortfolioCandidateResult
{
    public required string CandidateId { get; init; }
    public required string CandidateHash { get; init; }
    public int Generation { get; init; }
    public int Rank { get; init; }
    public double FitnessScore { get; init; }
    public bool Feasible { get; init; }
    public string? InfeasibleReason { get; init; }
    public required Dictionary<string, double> ObjectiveComponents { get; init; }
    public required Dictionary<string, double> PenaltyComponents { get; init; }
    public required Dictionary<string, double> StrategyWeights { get; init; }
    /// <summary>
    /// The inner values are typed as object, so after System.Text.Json deserialization they arrive
    /// as JsonElement rather than numbers or strings.
    /// </summary>
    public required Dictionary<string, Dictionary<string, object>> StrategyParameters { get; init; }
    public required PortfolioMetricsSummary Metrics { get; init; }
    public required List<RiskViolation> ConstraintViolations { get; init; }
    /// <summary>
    /// Serialized under the JSON key rollingStability instead of the property name, so clients read
    /// this summary from that key.
    /// </summary>
    [JsonPropertyName("rollingStability")]
    public required RobustnessSummary Robustness { get; init; }
    public required PortfolioEquitySeries PortfolioEquity { get; init; }
    public PortfolioExposureSeries? PortfolioExposure { get; init; }
    public required Dictionary<string, StrategyMetricsSummary> PerStrategyMetrics { get; init; }

    /// <summary>The strategies the candidate weights, by id.</summary>
    [JsonIgnore]
    public IEnumerable<string> Strategies => StrategyWeights.Keys;

    /// <summary>Each strategy's chosen parameters as its configuration.</summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, PortfolioStrategyConfig> StrategyConfigs =>
        StrategyParameters.ToDictionary(strategy => strategy.Key, strategy => new PortfolioStrategyConfig(strategy.Value), StringComparer.Ordinal);
}
