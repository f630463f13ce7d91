namespace WELVORO.Api.Models;

/// <summary>Reply to a live portfolio start: the new portfolio's id and its first status.</summary>
public sealed class LivePortfolioStartResponse
{
    public string Id { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public LivePortfolioStatusResponse? Portfolio { get; init; }
    public bool Accepted { get; init; }
    public string? Error { get; init; }
}
