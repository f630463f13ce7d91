namespace WELVORO.Api.Models;

/// <summary>
/// One trade of a live session: an entry and, once closed, its exit.
/// </summary>
public sealed class LiveTradeDto
{
    public string Id { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string? InstrumentId { get; init; }
    public string? ExecutionAccountId { get; init; }
    public string Direction { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal EntryPrice { get; init; }
    public DateTime EntryTime { get; init; }
    public decimal? ExitPrice { get; init; }
    public DateTime? ExitTime { get; init; }
    public bool IsOpen { get; init; }
    public bool IsClosed => !IsOpen;
    public bool ResultPending { get; init; }
    public bool ResultUnavailable { get; init; }
}
