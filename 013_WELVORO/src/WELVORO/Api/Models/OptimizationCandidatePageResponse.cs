namespace WELVORO.Api.Models;

/// <summary>One page of a stored optimization's candidates, best first.</summary>
public sealed record OptimizationCandidatePageResponse
{
    public string OptimizationId { get; init; } = string.Empty;
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCandidates { get; init; }
    public List<OptimizationBacktestResultDto> Candidates { get; init; } = [];
}
