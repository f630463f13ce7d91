using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Models;

/// <summary>
/// A cTrader portfolio optimization as saved in its job folder: status, timing, strategy
/// progress, the portfolio candidate it came from, and WELVORO's and cTrader's return and drawdown.
/// </summary>
public sealed record PortfolioCTraderOptimizationStatusResponse
{
    public string Id { get; init; } = string.Empty;
    public PortfolioJobStatus Status { get; init; }
    public DateTime StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public int CompletedStrategies { get; init; }
    public int TotalStrategies { get; init; }
    public string SourcePortfolioOptimizationId { get; init; } = string.Empty;
    public string SourceCandidateId { get; init; } = string.Empty;
    public decimal? WelvoroReturnPct { get; init; }
    public decimal? CTraderReturnPct { get; init; }
    public decimal? WelvoroDrawdownPct { get; init; }
    public decimal? CTraderDrawdownPct { get; init; }
    public string? Error { get; init; }
}

/// <summary>One saved cTrader portfolio optimization in the history list.</summary>
public sealed record PortfolioCTraderOptimizationHistoryEntry
{
    public string Id { get; init; } = string.Empty;
    public PortfolioJobStatus Status { get; init; }
    public DateTime StartedAtUtc { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public int CompletedStrategies { get; init; }
    public int TotalStrategies { get; init; }
    public string SourcePortfolioOptimizationId { get; init; } = string.Empty;
    public string SourceCandidateId { get; init; } = string.Empty;
    public decimal? WelvoroReturnPct { get; init; }
    public decimal? CTraderReturnPct { get; init; }
    public decimal? WelvoroDrawdownPct { get; init; }
    public decimal? CTraderDrawdownPct { get; init; }
    public string? Error { get; init; }
}

/// <summary>A cTrader portfolio optimization's combined result, as a run record holds it.</summary>
public sealed record PortfolioCTraderOptimizationResult;
