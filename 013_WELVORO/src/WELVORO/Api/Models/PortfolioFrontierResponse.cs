namespace WELVORO.Api.Models;

/// <summary>The return-over-drawdown frontier of a portfolio optimization's feasible candidates.</summary>
public sealed record PortfolioFrontierResponse
{
    public string JobId { get; init; } = string.Empty;
    public int SourceCandidateCount { get; init; }
    public int FeasibleCandidateCount { get; init; }
    public List<PortfolioFrontierPoint> Frontier { get; init; } = [];
}

/// <summary>One candidate on the frontier.</summary>
public sealed record PortfolioFrontierPoint
{
    public string CandidateId { get; init; } = string.Empty;
    public decimal TotalReturnPct { get; init; }
    public decimal MaxDrawdownPct { get; init; }
}
