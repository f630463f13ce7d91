namespace WELVORO.Api.Models;

/// <summary>
/// A named portfolio of live sessions started, saved and restarted together.
/// </summary>
public sealed class LivePortfolioStartRequest
{
    public string? Name { get; set; }
    public string? RunOn { get; set; }
    public List<LiveSessionStartRequest> Sessions { get; set; } = [];
}
