/*
 * Holds a single symbol's one-minute price bar and a market-data fault record. Both types are
 * immutable once initialized.
 */
namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerMinuteBar
{
    public required long SymbolId { get; init; }
    public required long TimestampUnixMilliseconds { get; init; }
    public required decimal Open { get; init; }
    public required decimal High { get; init; }
    public required decimal Low { get; init; }
    public required decimal Close { get; init; }
    public required long Volume { get; init; }
    public long VolumeScale { get; init; } = 1L;
    /// <summary>
    /// Divides the raw integer volume by VolumeScale. For example, Volume 250 with scale 100 gives
    /// 2.5, and the default scale of 1 returns Volume unchanged.
    /// </summary>
    public decimal QuantityVolume => Volume / (decimal)VolumeScale;
}

public sealed class LiveBrokerMarketDataFault
{
    public required string Code { get; init; }
    public required string Description { get; init; }
    public required DateTime OccurredAtUtc { get; init; }
    public long? SymbolId { get; init; }
}
