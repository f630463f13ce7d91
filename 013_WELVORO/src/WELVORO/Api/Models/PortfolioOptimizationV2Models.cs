using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Models;

/// <summary>The answer to a portfolio optimization's removal from history.</summary>
public sealed class PortfolioOptimizationHistoryDeleteResponse
{
    public string Id { get; init; } = string.Empty;
    public bool Deleted { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>The broker accounts each instrument of a candidate can be routed to live, by instrument key.</summary>
public sealed class PortfolioCandidateLiveRoutesResponse
{
    public string JobId { get; init; } = string.Empty;
    public string CandidateId { get; init; } = string.Empty;
    public Dictionary<string, List<PortfolioLiveRouteOption>> Routes { get; init; } = [];
}

/// <summary>
/// How a candidate's live portfolio is exported: its name, and the broker account that replaces
/// the accounts of the source backtests.
/// </summary>
public sealed class PortfolioLiveExportRequest
{
    public string? Name { get; init; }
    public string? BrokerId { get; init; }
    public string? AccountCode { get; init; }
}

/// <summary>A candidate's score taken apart: its objective and penalty terms and each strategy's weight and figures.</summary>
public sealed class PortfolioCandidateDecompositionResponse
{
    public string JobId { get; init; } = string.Empty;
    public string CandidateId { get; init; } = string.Empty;
    public double FitnessScore { get; init; }
    public Dictionary<string, double> ObjectiveComponents { get; init; } = [];
    public Dictionary<string, double> PenaltyComponents { get; init; } = [];
    public Dictionary<string, double> StrategyWeights { get; init; } = [];
    public Dictionary<string, StrategyMetricsSummary> PerStrategyMetrics { get; init; } = [];
}
