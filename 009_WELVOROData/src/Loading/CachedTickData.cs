/*
 * Stores a tick in a compact cached form and rebuilds it later. FromTick copies a Tick's fields
 * into the positional members and packs the aggressor, volume kind, intraday-update flags and size
 * scale into one private flag byte through init accessors. ToTick reverses this: it builds a
 * recorded quote when a quote tick has both bid and ask, and a trade otherwise, then reapplies the
 * packed extras.
 */
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>
/// Compact cached-data record.
/// Keeps only the fields needed to reconstruct a Tick.
/// </summary>
public readonly record struct CachedTickData(
    DateTime Timestamp,
    TickType TickType,
    decimal Price,
    long Size,
    decimal? BidPrice,
    decimal? AskPrice,
    long? BidSize,
    long? AskSize,
    DateTime AggregateEndTimestamp,
    int SourceTickCount,
    bool UpdatesHighLow,
    bool UpdatesOpenClose,
    bool UpdatesVolume)
{
    /// <summary>
    /// Layout of _flags: bits 0–1 hold the aggressor, bits 2–3 the volume kind, 16 and 32 the
    /// intraday flags, and 128 marks the billion size scale.
    /// </summary>
    private const byte FlagAdditionalIntradayHighLow = 16;
    private const byte FlagAdditionalIntradayOpenClose = 32;
    private const byte FlagSizeScaled = 128;

    /// <summary>
    /// Starts at zero, so an unset record reads size scale 1 and both intraday flags false.
    /// </summary>
    private readonly byte _flags;

    public decimal MidPrice => TickType == TickType.Quote && BidPrice.HasValue && AskPrice.HasValue
        ? (BidPrice.Value + AskPrice.Value) / 2m
        : Price;

    public decimal Spread => TickType == TickType.Quote && AskPrice.HasValue && BidPrice.HasValue
        ? AskPrice.Value - BidPrice.Value
        : 0m;

    /// <summary>
    /// Uses the bid when one is stored on a quote tick; a trade tick uses its traded Price.
    /// </summary>
    public decimal LastPrice => TickType == TickType.Quote ? BidPrice ?? Price : Price;
    /// <summary>
    /// Uses the same rule as LastPrice.
    /// </summary>
    public decimal BarPrice => TickType == TickType.Quote ? BidPrice ?? Price : Price;
    public bool UpdatesPrice => UpdatesHighLow || UpdatesOpenClose;

    /// <summary>
    /// True when either intraday bit is set.
    /// </summary>
    public bool HasAdditionalIntradayPriceUpdates => (_flags & (FlagAdditionalIntradayHighLow | FlagAdditionalIntradayOpenClose)) != 0;

    public long SizeScale
    {
        get => (_flags & FlagSizeScaled) == 0 ? 1 : 1_000_000_000;
        // Only 1 and 1,000,000,000 are accepted; any other value throws, so a Tick with another
        // scale cannot be cached.
        init => _flags = value switch
        {
            1 => (byte)(_flags & ~FlagSizeScaled),
            1_000_000_000 => (byte)(_flags | FlagSizeScaled),
            _ => throw new ArgumentOutOfRangeException(nameof(value), "Only 0 and 9 decimal scales are supported.")
        };
    }

    /// <summary>
    /// Example: Size 2,500,000,000 with the scaled flag set gives 2,500,000,000 / 1,000,000,000 =
    /// 2.5.
    /// </summary>
    public decimal QuantitySize => (decimal)Size / SizeScale;

    public TradeAggressor Aggressor
    {
        get => (TradeAggressor)(_flags & 0b11);
        // Clears the low two bits and writes only the value's low two bits, leaving the other
        // flags intact.
        init => _flags = (byte)((_flags & ~0b00000011) | ((byte)value & 0b11));
    }

    public BarVolumeKind VolumeKind
    {
        get => (BarVolumeKind)((_flags >> 2) & 0b11);
        // Clears bits 2–3 and places the value there by shifting it left two places.
        init => _flags = (byte)((_flags & ~0b00001100) | ((byte)value << 2));
    }

    public bool AdditionalIntradayHighLow
    {
        get => (_flags & FlagAdditionalIntradayHighLow) != 0;
        init => _flags = value ? (byte)(_flags | FlagAdditionalIntradayHighLow) : (byte)(_flags & ~FlagAdditionalIntradayHighLow);
    }

    public bool AdditionalIntradayOpenClose
    {
        get => (_flags & FlagAdditionalIntradayOpenClose) != 0;
        init => _flags = value ? (byte)(_flags | FlagAdditionalIntradayOpenClose) : (byte)(_flags & ~FlagAdditionalIntradayOpenClose);
    }

    public Tick ToTick(Symbol symbol)
    {
        var tick = CreateTick(symbol)
            .WithVolumeKind(VolumeKind)
            .WithAdditionalIntradayPriceUpdates(AdditionalIntradayHighLow, AdditionalIntradayOpenClose);

        // An Unknown aggressor skips WithAggressor and leaves the tick as created.
        return Aggressor is TradeAggressor.Unknown ? tick : tick.WithAggressor(Aggressor);
    }

    /// <summary>
    /// A quote lacking either bid or ask falls back to a trade at Price. Missing bid or ask sizes
    /// become 0.
    /// </summary>
    private Tick CreateTick(Symbol symbol) => TickType == TickType.Quote && BidPrice.HasValue && AskPrice.HasValue
        ? Tick.FromRecordedQuote(symbol, Timestamp, BidPrice.Value, AskPrice.Value, BidSize ?? 0, AskSize ?? 0, Size, AggregateEndTimestamp, SourceTickCount, SizeScale, UpdatesHighLow, UpdatesOpenClose, UpdatesVolume)
        : Tick.Trade(
            symbol,
            Timestamp,
            Price,
            Size,
            AggregateEndTimestamp,
            SourceTickCount,
            updatesHighLow: UpdatesHighLow,
            updatesOpenClose: UpdatesOpenClose,
            updatesVolume: UpdatesVolume,
            sizeScale: SizeScale);

    public static CachedTickData FromTick(Tick tick)
    {
        // Each init accessor changes only its own bits of _flags, so their order here does not
        // matter.
        var cached = new CachedTickData(
            tick.Timestamp,
            tick.TickType,
            tick.Price,
            tick.Size,
            tick.BidPrice,
            tick.AskPrice,
            tick.BidSize,
            tick.AskSize,
            tick.AggregateEndTimestamp,
            tick.SourceTickCount,
            tick.UpdatesHighLow,
            tick.UpdatesOpenClose,
            tick.UpdatesVolume)
        {
            Aggressor = tick.Aggressor,
            SizeScale = tick.SizeScale,
            VolumeKind = tick.VolumeKind,
            AdditionalIntradayHighLow = tick.AdditionalIntradayHighLow,
            AdditionalIntradayOpenClose = tick.AdditionalIntradayOpenClose
        };

        return cached;
    }
}
