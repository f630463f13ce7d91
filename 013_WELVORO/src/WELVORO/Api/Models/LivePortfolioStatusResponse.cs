namespace WELVORO.Api.Models;

/// <summary>The status of a live portfolio, as a worker reports it.</summary>
public sealed class LivePortfolioStatusResponse
{
    public string Id { get; init; } = string.Empty;
    public string? Name { get; init; }
    public string? RunOn { get; init; }
    public string Status { get; init; } = string.Empty;
    public string? Error { get; init; }
    public DateTime StartedAt { get; init; }
    public IReadOnlyList<LiveSessionStatusResponse> Sessions { get; init; } = [];
}
