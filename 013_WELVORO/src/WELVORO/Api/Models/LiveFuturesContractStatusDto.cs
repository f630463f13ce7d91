/*
 * Reports the contract a live session trades: its identity, expiry and tick economics, the
 * continuous, active and next contracts, the next roll time, and any position still waiting to
 * roll.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// The futures contract a live session trades, its expiry and the roll plan.
/// </summary>
public sealed class LiveFuturesContractStatusDto
{
    public string Symbol { get; init; } = string.Empty;
    public string? Root { get; init; }
    public string? Exchange { get; init; }
    public DateOnly? ExpirationDate { get; init; }
    /// <summary>
    /// Stored next to ExpirationDate rather than derived from it here.
    /// </summary>
    public int? DaysToExpiry { get; init; }
    public decimal? TickSize { get; init; }
    public decimal? TickValue { get; init; }
    public decimal? PointValue { get; init; }
    public string? RollRecommendedSymbol { get; init; }
    public string? RollWarning { get; init; }
    public string? ContinuousSymbol { get; init; }
    public string? ActiveContract { get; init; }
    public string? NextContract { get; init; }
    public DateTime? NextRollUtc { get; init; }
    /// <summary>
    /// The pending contract and volume are nullable, so they can be empty even when RollPending is
    /// true.
    /// </summary>
    public bool RollPending { get; init; }
    public string? PendingPositionContract { get; init; }
    public long? PendingPositionVolume { get; init; }
    public long HistoryRevision { get; init; }
    public bool AutoRoll { get; init; }
    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    public List<string> UpcomingEvents { get; init; } = [];
}
