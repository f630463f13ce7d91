namespace WELVORO.Api.Models;

/// <summary>
/// The orders and deals of a run's history within a time window, newest first, each list cut at
/// the limit and flagged when rows were dropped.
/// </summary>
public sealed class BrokerHistoryResponse
{
    public string Scope { get; init; } = string.Empty;
    public string ScopeId { get; init; } = string.Empty;
    public string? Symbol { get; init; }
    public string? AccountId { get; init; }
    public string? AccountCode { get; init; }
    public DateTime FromUtc { get; init; }
    public DateTime ToUtc { get; init; }
    public int Limit { get; init; }
    public bool OrdersTruncated { get; init; }
    public bool DealsTruncated { get; init; }
    public BrokerHistoryFetchIssueDto? FetchIssue { get; init; }
    public List<BrokerOrderHistoryEntryDto> Orders { get; init; } = [];
    public List<BrokerDealHistoryEntryDto> Deals { get; init; } = [];
    public List<BrokerHistoryAdjustmentDto> Adjustments { get; init; } = [];
}
