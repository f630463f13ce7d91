/*
 * A record that holds one queued market-data repair job. It carries the request, its status, the
 * attempt count and the time the next attempt is due.
 */
namespace WELVORO.Api.Services;

/// <summary>A row of the repair job store.</summary>
public sealed record MarketDataRepairJob
{
    public string Id { get; init; } = string.Empty;
    public long Revision { get; init; }
    public required MarketDataRepairRequest Request { get; init; }
    public MarketDataRepairStatus Status { get; init; }
    public int Priority { get; init; }
    public int Attempts { get; init; }
    /// <summary>
    /// The runner sets this to the update time plus CalculateRetryDelay; that delay is zero for
    /// Succeeded and Abandoned.
    /// </summary>
    public DateTime NextAttemptUtc { get; init; }
    public DateTime CreateUtc { get; init; }
    public DateTime UpdatedUtc { get; init; }
    public string? LastError { get; init; }
}
