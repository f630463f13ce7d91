namespace WELVORO.Api.Models;

/// <summary>
/// The open positions of one broker account, with the sessions that report them.
/// </summary>
public sealed class BrokerPositionAccountDto
{
    public string ScopeId { get; init; } = string.Empty;
    public string? AccountKey { get; init; }
    public long AccountId { get; init; }
    public string? AccountMode { get; init; }
    public string? AccountProfileId { get; init; }
    public string? BrokerId { get; init; }
    public string? RunningOn { get; init; }
    public List<string> ReportedBySessionIds { get; init; } = [];
    public List<LiveFleetPositionDto> Positions { get; init; } = [];
    /// <summary>Advances each time this account's positions change; the first change gives 1.</summary>
    public long Revision { get; init; }
}
