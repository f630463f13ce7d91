namespace WELVORO.Api.Models;

/// <summary>
/// Why part of a broker's history could not be read.
/// </summary>
public sealed class BrokerHistoryFetchIssueDto
{
    public string? BrokerId { get; init; }
    public string? BrokerName { get; init; }
    public string? Operation { get; init; }
    public string? ErrorType { get; init; }
    public string? Message { get; init; }
    public string? Details { get; init; }
    public string? RecommendedAction { get; init; }
    public DateTime OccurredAtUtc { get; init; }
}
