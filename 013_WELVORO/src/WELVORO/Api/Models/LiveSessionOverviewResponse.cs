namespace WELVORO.Api.Models;

/// <summary>
/// All live sessions in one short list.
/// </summary>
public sealed class LiveSessionOverviewResponse
{
    public DateTime RetrievedAtUtc { get; init; }
    public List<LiveSessionOverviewRow> Sessions { get; init; } = [];
}
