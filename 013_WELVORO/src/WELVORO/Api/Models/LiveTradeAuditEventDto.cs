/*
 * Records one trade event for the audit trail: the run, session and portfolio it belongs to, its
 * type and times, instrument, size and prices, its profit, the order, trade and broker ids, any
 * broker error and raw metadata.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// One trade event of the live audit trail.
/// </summary>
public sealed class LiveTradeAuditEventDto
{
    public string EventId { get; init; } = string.Empty;
    public string StrategyRunId { get; init; } = string.Empty;
    public string? SessionId { get; init; }
    public string? PortfolioId { get; init; }
    public string EventType { get; init; } = string.Empty;
    /// <summary>
    /// Two times are kept: when the event happened and when it was written to the trail.
    /// </summary>
    public DateTime EventTimeUtc { get; init; }
    public DateTime RecordedUtc { get; init; }
    public string? Instrument { get; init; }
    public string? Direction { get; init; }
    /// <summary>
    /// Size is kept both as lots and as units, both nullable.
    /// </summary>
    public decimal? QuantityLots { get; init; }
    public long? VolumeUnits { get; init; }
    public decimal? EntryPrice { get; init; }
    public decimal? ExitPrice { get; init; }
    public decimal? StopLoss { get; init; }
    public decimal? TargetPrice { get; init; }
    public decimal? PnlAmount { get; init; }
    public string? PnlCurrency { get; init; }
    /// <summary>
    /// WelvoroTradeId is always present, while the order and broker position ids are nullable and
    /// the broker trade id is text.
    /// </summary>
    public long? WelvoroOrderId { get; init; }
    public long WelvoroTradeId { get; init; }
    public long? CTraderOrderId { get; init; }
    public long? CTraderPositionId { get; init; }
    public string? CTraderTradeId { get; init; }
    public string? BrokerLabel { get; init; }
    public string? BrokerError { get; init; }
    /// <summary>
    /// Extra event data kept as raw JSON text.
    /// </summary>
    public string? MetadataJson { get; init; }
}
