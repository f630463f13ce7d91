namespace WELVORO.Api.Models;

/// <summary>
/// The fleet's open positions by broker account; Revision advances when any account changes.
/// </summary>
public sealed class LiveFleetPositionsResponse
{
    public string? StreamId { get; init; }
    public long Revision { get; init; }
    public List<BrokerPositionAccountDto> Accounts { get; init; } = [];
    public List<LiveFleetPositionDto> Positions { get; init; } = [];
    public int Count { get; init; }
    public DateTime RetrievedAtUtc { get; init; }
}
