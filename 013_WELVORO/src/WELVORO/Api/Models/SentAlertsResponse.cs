namespace WELVORO.Api.Models;

/// <summary>One page of the sent-alert history: the alerts, how many match in all, and the page's place.</summary>
public sealed record SentAlertsResponse
{
    public List<SentAlertDto> Alerts { get; init; } = [];
    public int Total { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; }
}

/// <summary>For each group key of the history, the values it takes and how many alerts hold each.</summary>
public sealed record SentAlertFacetsResponse
{
    public Dictionary<string, Dictionary<string, int>> Facets { get; init; } = [];
}
