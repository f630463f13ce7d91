namespace WELVORO.Api.Models;

/// <summary>
/// Progress of a cTrader sign-in, as its browser callback page reads it.
/// </summary>
public sealed class CTraderSignInProgressResponse
{
    public string Status { get; init; } = string.Empty;
    public string? Error { get; init; }
    public CTraderSignInTargetResponse? Target { get; init; }
}
