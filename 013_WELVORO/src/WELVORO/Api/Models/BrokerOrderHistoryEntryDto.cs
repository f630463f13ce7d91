namespace WELVORO.Api.Models;

/// <summary>
/// One order of a broker's history as the API reports it; an order with no id sorts as 0.
/// </summary>
public sealed class BrokerOrderHistoryEntryDto
{
    public long? OrderId { get; init; }
    public DateTime? SubmittedAt { get; init; }
    public DateTime? ModifiedAt { get; init; }
    public DateTime? ExecutedAt { get; init; }
}
