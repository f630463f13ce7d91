/*
 * Represents one immutable market-data event, either a trade print or a quote, with prices,
 * integer sizes scaled by a size divisor, optional exchange metadata and flags saying which bar
 * fields it may update. The public factories validate their input and feed one private
 * constructor, which normalizes empty values and derives a default volume kind. The With methods
 * never mutate: they return the same instance when nothing changes, otherwise a full copy with one
 * piece of metadata replaced. Aggressor and intraday-extreme flags share one packed byte, and
 * consecutive same-price ticks in the same minute can be merged into one aggregated tick with
 * saturating sums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.MarketData;

namespace WELVORO.Core.Models;

public sealed class Tick
{
    /// <summary>
    /// The aggressor occupies the two lowest bits of the packed byte, leaving bits 4 and 8 free for
    /// the intraday price flags.
    /// </summary>
    private const byte AggressorMask = 3;
    private const byte IntradayPriceFlagNone = 0;
    private const byte IntradayPriceFlagHighLow = 4;
    private const byte IntradayPriceFlagOpenClose = 8;
    /// <summary>
    /// Combined mask 12 that isolates both intraday bits so they can be read or replaced without
    /// disturbing the aggressor bits.
    /// </summary>
    private const byte IntradayPriceFlagsMask = IntradayPriceFlagHighLow | IntradayPriceFlagOpenClose;

    /// <summary>
    /// Packed storage shared by Aggressor and IntradayPriceFlags; each init accessor clears only
    /// its own bits and ORs in the new value, so setting both in one object initializer keeps both.
    /// </summary>
    private readonly byte _flags;

    public Symbol Symbol { get; }
    public DateTime Timestamp { get; }
    public TickType TickType { get; }
    public BarVolumeKind VolumeKind { get; init; }

    public decimal Price { get; }
    public long Size { get; }
    public long SizeScale { get; }
    /// <summary>
    /// Converts the raw integer size into a quantity, for example Size 2500 with SizeScale 1000
    /// gives 2.5; the constructor rejects a non-positive scale, so this never divides by zero.
    /// </summary>
    public decimal QuantitySize => Size / (decimal)SizeScale;

    public decimal? BidPrice { get; }
    public decimal? AskPrice { get; }
    public long? BidSize { get; }
    public long? AskSize { get; }
    public decimal? QuantityBidSize => BidSize.HasValue ? BidSize.Value / (decimal)SizeScale : null;
    public decimal? QuantityAskSize => AskSize.HasValue ? AskSize.Value / (decimal)SizeScale : null;
    public DateTime AggregateEndTimestamp { get; }
    public int SourceTickCount { get; }
    public IReadOnlyList<int> TradeConditions { get; }
    public int? TradeCorrection { get; }
    public int? TradeExchange { get; }
    public string? TradeId { get; }
    public long? TradeSequenceNumber { get; }
    public long? SipTimestampNanoseconds { get; }
    public long? ParticipantTimestampNanoseconds { get; }
    public long? TrfTimestampNanoseconds { get; }
    public bool UpdatesHighLow { get; }
    public bool UpdatesOpenClose { get; }
    public bool UpdatesVolume { get; }

    /// <summary>
    /// True when the tick may move either the high/low or the open/close of a bar.
    /// </summary>
    public bool UpdatesPrice => UpdatesHighLow || UpdatesOpenClose;

    /// <summary>
    /// IBKR-style extra last-price tick that represents an intraday high/low but not the open or close.
    /// </summary>
    public bool AdditionalIntradayHighLow => (IntradayPriceFlags & IntradayPriceFlagHighLow) != 0;

    /// <summary>
    /// IBKR-style extra last-price tick that represents the intraday open/close but is not a high/low.
    /// </summary>
    public bool AdditionalIntradayOpenClose => (IntradayPriceFlags & IntradayPriceFlagOpenClose) != 0;

    /// <summary>
    /// Nonzero when either bit 4 or bit 8 is set in the packed byte.
    /// </summary>
    public bool HasAdditionalIntradayPriceUpdates => IntradayPriceFlags != 0;

    private byte IntradayPriceFlags
    {
        get => (byte)(_flags & IntradayPriceFlagsMask);
        // Clears bits 4 and 8 first, then ORs in the value, so the aggressor bits survive the
        // assignment.
        init => _flags = (byte)((_flags & ~IntradayPriceFlagsMask) | value);
    }

    public TradeAggressor Aggressor
    {
        get => (TradeAggressor)(_flags & AggressorMask);
        // The checked cast throws OverflowException for an enum value above 255 instead of
        // silently truncating it into the byte.
        private init => _flags = (byte)((_flags & ~AggressorMask) | checked((byte)value));
    }

    /// <summary>
    /// Returns this when the aggressor is unchanged; otherwise copies every field, including the
    /// intraday flags and the volume kind, into a new tick.
    /// </summary>
    public Tick WithAggressor(TradeAggressor aggressor)
    {
        if (aggressor == Aggressor)
            return this;

        // Any aggressor other than Unknown is allowed only on trade ticks, so quotes can be reset
        // to Unknown but never classified.
        if (aggressor != TradeAggressor.Unknown && TickType != TickType.Trade)
            throw new InvalidOperationException("Trade print aggressor classification is only valid on trade ticks.");

        return new Tick(
            Symbol,
            Timestamp,
            TickType,
            Price,
            Size,
            BidPrice,
            AskPrice,
            BidSize,
            AskSize,
            AggregateEndTimestamp,
            SourceTickCount,
            TradeConditions,
            TradeCorrection,
            TradeExchange,
            TradeId,
            TradeSequenceNumber,
            SipTimestampNanoseconds,
            ParticipantTimestampNanoseconds,
            TrfTimestampNanoseconds,
            UpdatesHighLow,
            UpdatesOpenClose,
            UpdatesVolume,
            SizeScale)
        {
            Aggressor = aggressor,
            IntradayPriceFlags = IntradayPriceFlags,
            VolumeKind = VolumeKind
        };
    }

    /// <summary>
    /// A single raw tick has a count of 1 and an end timestamp equal to its own timestamp, so
    /// either a merged count or a widened time range marks aggregation.
    /// </summary>
    public bool IsAggregated => SourceTickCount > 1 || AggregateEndTimestamp != Timestamp;

    /// <summary>
    /// Always allocates a new tick, even when the symbol is unchanged, unlike WithVolumeKind.
    /// </summary>
    public Tick WithSymbol(Symbol symbol) => WithMetadata(symbol, VolumeKind);

    public Tick WithVolumeKind(BarVolumeKind volumeKind)
        => volumeKind == VolumeKind ? this : WithMetadata(Symbol, volumeKind);

    /// <summary>
    /// Adds provider-supplied intraday-extreme semantics without changing the canonical last price.
    /// IB stock data exposes high/low flags on each last-price trade, so IB adapters should explicitly pass false instead of assuming either semantic.
    /// </summary>
    public Tick WithAdditionalIntradayPriceUpdates(bool highLow, bool openClose)
    {
        // Builds the two-bit mask, for example highLow true and openClose false gives 4, and both
        // true gives 12.
        byte intradayFlags = checked(
            (byte)((highLow ? IntradayPriceFlagHighLow : IntradayPriceFlagNone) |
                   (openClose ? IntradayPriceFlagOpenClose : IntradayPriceFlagNone)));

        // Returns the same instance when the requested flags already match; otherwise only the
        // flags change and the price fields stay as they are.
        return intradayFlags == IntradayPriceFlags ? this : WithMetadata(Symbol, VolumeKind, intradayFlags);
    }

    /// <summary>
    /// Shared copy routine for symbol, volume kind and intraday flags; a null intradayPriceFlags
    /// keeps the current flags, and the aggressor is always carried over.
    /// </summary>
    private Tick WithMetadata(Symbol symbol, BarVolumeKind volumeKind, byte? intradayPriceFlags = null)
        => new(
            symbol,
            Timestamp,
            TickType,
            Price,
            Size,
            BidPrice,
            AskPrice,
            BidSize,
            AskSize,
            AggregateEndTimestamp,
            SourceTickCount,
            TradeConditions,
            TradeCorrection,
            TradeExchange,
            TradeId,
            TradeSequenceNumber,
            SipTimestampNanoseconds,
            ParticipantTimestampNanoseconds,
            TrfTimestampNanoseconds,
            UpdatesHighLow,
            UpdatesOpenClose,
            UpdatesVolume,
            SizeScale)
        {
            Aggressor = Aggressor,
            IntradayPriceFlags = intradayPriceFlags ?? IntradayPriceFlags,
            VolumeKind = volumeKind
        };

    /// <summary>
    /// Convenience overload that forwards every argument and fixes the size scale at 1.
    /// </summary>
    private Tick(
        Symbol symbol,
        DateTime timestamp,
        TickType tickType,
        decimal price,
        long size,
        decimal? bidPrice,
        decimal? askPrice,
        long? bidSize,
        long? askSize,
        DateTime? aggregateEndTimestamp,
        int sourceTickCount,
        IReadOnlyList<int>? tradeConditions,
        int? tradeCorrection,
        int? tradeExchange,
        string? tradeId,
        long? tradeSequenceNumber,
        long? sipTimestampNanoseconds,
        long? participantTimestampNanoseconds,
        long? trfTimestampNanoseconds,
        bool updatesHighLow,
        bool updatesOpenClose,
        bool updatesVolume)
        : this(
            symbol,
            timestamp,
            tickType,
            price,
            size,
            bidPrice,
            askPrice,
            bidSize,
            askSize,
            aggregateEndTimestamp,
            sourceTickCount,
            tradeConditions,
            tradeCorrection,
            tradeExchange,
            tradeId,
            tradeSequenceNumber,
            sipTimestampNanoseconds,
            participantTimestampNanoseconds,
            trfTimestampNanoseconds,
            updatesHighLow,
            updatesOpenClose,
            updatesVolume,
            1)
    {
    }

    private Tick(
        Symbol symbol,
        DateTime timestamp,
        TickType tickType,
        decimal price,
        long size,
        decimal? bidPrice = null,
        decimal? askPrice = null,
        long? bidSize = null,
        long? askSize = null,
        DateTime? aggregateEndTimestamp = null,
        int sourceTickCount = 1,
        IReadOnlyList<int>? tradeConditions = null,
        int? tradeCorrection = null,
        int? tradeExchange = null,
        string? tradeId = null,
        long? tradeSequenceNumber = null,
        long? sipTimestampNanoseconds = null,
        long? participantTimestampNanoseconds = null,
        long? trfTimestampNanoseconds = null,
        bool updatesHighLow = true,
        bool updatesOpenClose = true,
        bool updatesVolume = true,
        long sizeScale = 1L)
    {
        // A null symbol is rejected here, which covers every factory, including QuoteSnapshot,
        // which does not check the symbol itself.
        ArgumentNullException.ThrowIfNull(symbol);
        // Only price, scale and source count are validated; sizes and timestamps are stored as
        // given.
        if (price < 0) throw new ArgumentOutOfRangeException(nameof(price));
        if (sizeScale <= 0) throw new ArgumentException("Size scale must be positive.", nameof(sizeScale));
        if (sourceTickCount < 1) throw new ArgumentOutOfRangeException(nameof(sourceTickCount), "Source tick count must be at least one.");

        Symbol = symbol;
        Timestamp = timestamp;
        TickType = tickType;
        // Default volume kind: trades count traded quantity; other ticks use a tick count only
        // when the symbol's volume semantics resolve to TickCount, else Unknown. VolumeKind has an
        // init accessor, so the object initializers in the With and aggregate methods run after
        // this body and overwrite the default.
        VolumeKind = tickType == TickType.Trade
            ? BarVolumeKind.TradedQuantity
            : BarVolumeSemantics.ResolveKind(symbol) == BarVolumeKind.TickCount ? BarVolumeKind.TickCount : BarVolumeKind.Unknown;
        Price = price;
        Size = size;
        SizeScale = sizeScale;
        BidPrice = bidPrice;
        AskPrice = askPrice;
        BidSize = bidSize;
        AskSize = askSize;
        // Defaulting the end to the start timestamp keeps IsAggregated false for an ordinary
        // single tick.
        AggregateEndTimestamp = aggregateEndTimestamp ?? timestamp;
        SourceTickCount = sourceTickCount;
        // An empty or null list becomes null and a non-empty one is copied into an array, so the
        // aggregation check can test for null only and later changes to the caller's list do not
        // reach the tick.
        TradeConditions = tradeConditions is { Count: > 0 } ? tradeConditions.ToArray() : null;
        TradeCorrection = tradeCorrection;
        TradeExchange = tradeExchange;
        // A blank or whitespace-only trade id is stored as null for the same reason.
        TradeId = string.IsNullOrWhiteSpace(tradeId) ? null : tradeId;
        TradeSequenceNumber = tradeSequenceNumber;
        SipTimestampNanoseconds = sipTimestampNanoseconds;
        ParticipantTimestampNanoseconds = participantTimestampNanoseconds;
        TrfTimestampNanoseconds = trfTimestampNanoseconds;
        UpdatesHighLow = updatesHighLow;
        UpdatesOpenClose = updatesOpenClose;
        UpdatesVolume = updatesVolume;
    }

    /// <summary>
    /// Overload without a size scale that forwards with a scale of 1.
    /// </summary>
    public static Tick Trade(
        Symbol symbol,
        DateTime timestamp,
        decimal price,
        long size,
        DateTime? aggregateEndTimestamp,
        int sourceTickCount,
        IReadOnlyList<int>? tradeConditions,
        int? tradeCorrection,
        int? tradeExchange,
        string? tradeId,
        long? tradeSequenceNumber,
        long? sipTimestampNanoseconds,
        long? participantTimestampNanoseconds,
        long? trfTimestampNanoseconds,
        bool updatesHighLow,
        bool updatesOpenClose,
        bool updatesVolume)
        => Trade(symbol, timestamp, price, size, aggregateEndTimestamp, sourceTickCount,
            tradeConditions, tradeCorrection, tradeExchange, tradeId, tradeSequenceNumber,
            sipTimestampNanoseconds, participantTimestampNanoseconds, trfTimestampNanoseconds,
            updatesHighLow, updatesOpenClose, updatesVolume, 1L);

    /// <summary>
    /// Builds a trade tick; bid and ask fields stay null, and the volume kind defaults to
    /// TradedQuantity in the constructor.
    /// </summary>
    public static Tick Trade(
        Symbol symbol,
        DateTime timestamp,
        decimal price,
        long size,
        DateTime? aggregateEndTimestamp = null,
        int sourceTickCount = 1,
        IReadOnlyList<int>? tradeConditions = null,
        int? tradeCorrection = null,
        int? tradeExchange = null,
        string? tradeId = null,
        long? tradeSequenceNumber = null,
        long? sipTimestampNanoseconds = null,
        long? participantTimestampNanoseconds = null,
        long? trfTimestampNanoseconds = null,
        bool updatesHighLow = true,
        bool updatesOpenClose = true,
        bool updatesVolume = true,
        long sizeScale = 1L)
        => new(symbol, timestamp, TickType.Trade, price, size,
            aggregateEndTimestamp: aggregateEndTimestamp, sourceTickCount: sourceTickCount,
            tradeConditions: tradeConditions, tradeCorrection: tradeCorrection, tradeExchange: tradeExchange,
            tradeId: tradeId, tradeSequenceNumber: tradeSequenceNumber,
            sipTimestampNanoseconds: sipTimestampNanoseconds,
            participantTimestampNanoseconds: participantTimestampNanoseconds,
            trfTimestampNanoseconds: trfTimestampNanoseconds,
            updatesHighLow: updatesHighLow, updatesOpenClose: updatesOpenClose, updatesVolume: updatesVolume,
            sizeScale: sizeScale);

    /// <summary>
    /// Overload that forwards with all three update flags set to true.
    /// </summary>
    public static Tick FromRecordedQuote(
        Symbol symbol,
        DateTime timestamp,
        decimal bidPrice,
        decimal askPrice,
        long bidSize,
        long askSize,
        long? sizeOverride = null,
        DateTime? aggregateEndTimestamp = null,
        int sourceTickCount = 1,
        long sizeScale = 1L)
        => FromRecordedQuote(symbol, timestamp, bidPrice, askPrice, bidSize, askSize,
            sizeOverride, aggregateEndTimestamp, sourceTickCount, sizeScale, true, true, true);

    /// <summary>
    /// Replays a recorded quote without the bid/ask ordering checks of Quote; the price is the
    /// midpoint floored at zero, for example bid 10.00 and ask 10.02 give 10.01, and the size is
    /// the override or the sum of both sides.
    /// </summary>
    public static Tick FromRecordedQuote(
        Symbol symbol,
        DateTime timestamp,
        decimal bidPrice,
        decimal askPrice,
        long bidSize,
        long askSize,
        long? sizeOverride,
        DateTime? aggregateEndTimestamp,
        int sourceTickCount,
        long sizeScale,
        bool updatesHighLow,
        bool updatesOpenClose,
        bool updatesVolume)
        => new(symbol, timestamp, TickType.Quote, Math.Max(0m, (bidPrice + askPrice) / 2), sizeOverride ?? bidSize + askSize,
            bidPrice, askPrice, bidSize, askSize, aggregateEndTimestamp, sourceTickCount,
            updatesHighLow: updatesHighLow, updatesOpenClose: updatesOpenClose, updatesVolume: updatesVolume,
            sizeScale: sizeScale);

    /// <summary>
    /// Accepts a one-sided book by treating a zero price as an absent side, which must then carry a
    /// zero size.
    /// </summary>
    public static Tick QuoteSnapshot(Symbol symbol, DateTime timestamp, decimal bidPrice, decimal askPrice, long bidSize, long askSize)
    {
        if (bidPrice < 0) throw new ArgumentException("Invalid quote snapshot.");
        if (askPrice < 0) throw new ArgumentException("Invalid quote snapshot.");
        if (bidSize < 0) throw new ArgumentException("Invalid quote snapshot.");
        if (askSize < 0) throw new ArgumentException("Invalid quote snapshot.");
        // A crossed book is rejected only when the ask side is present.
        if (askPrice > 0 && bidPrice > askPrice) throw new ArgumentException("Invalid quote snapshot.");
        if (bidPrice == 0 && bidSize != 0) throw new ArgumentException("Invalid quote snapshot.");
        if (askPrice == 0 && askSize != 0) throw new ArgumentException("Invalid quote snapshot.");

        // The midpoint needs both sides; with one side missing the price is 0.
        var mid = bidPrice > 0 && askPrice > 0 ? (bidPrice + askPrice) / 2 : 0m;
        // Checked addition throws OverflowException rather than wrapping when the two sizes exceed
        // long.MaxValue.
        var size = checked(bidSize + askSize);
        // Absent sides are stored as null prices and null sizes, for example bid 0/0 and ask 5/100
        // give price 0, size 100, BidPrice null, AskPrice 5 and AskSize 100.
        return new Tick(symbol, timestamp, TickType.Quote, mid, size, bidPrice > 0 ? bidPrice : null, askPrice > 0 ? askPrice : null, bidPrice > 0 ? bidSize : null, askPrice > 0 ? askSize : null);
    }

    public static Tick Quote(Symbol symbol, DateTime timestamp, decimal bidPrice, decimal askPrice, long bidSize, long askSize, long? sizeOverride, DateTime? aggregateEndTimestamp, int sourceTickCount)
        => Quote(symbol, timestamp, bidPrice, askPrice, bidSize, askSize, sizeOverride, aggregateEndTimestamp, sourceTickCount, 1L);

    /// <summary>
    /// Strict quote factory: both sides are always stored, zero prices are allowed, and sizes are
    /// not validated.
    /// </summary>
    public static Tick Quote(Symbol symbol, DateTime timestamp, decimal bidPrice, decimal askPrice, long bidSize, long askSize, long? sizeOverride = null, DateTime? aggregateEndTimestamp = null, int sourceTickCount = 1, long sizeScale = 1L)
    {
        // The ordering check runs before the sign checks, so a negative bid below a valid ask
        // passes this test and then fails the negative-price test.
        if (bidPrice > askPrice)
            throw new ArgumentException("Bid cannot exceed ask.", nameof(bidPrice));
        if (bidPrice < 0)
            throw new ArgumentException("Price cannot be negative.");
        if (askPrice < 0)
            throw new ArgumentException("Price cannot be negative.");

        var price = (bidPrice + askPrice) / 2;
        var size = sizeOverride ?? bidSize + askSize;
        return new Tick(symbol, timestamp, TickType.Quote, price, size, bidPrice, askPrice, bidSize, askSize, aggregateEndTimestamp, sourceTickCount, sizeScale: sizeScale);
    }

    /// <summary>
    /// Two ticks merge only when everything except sizes, source counts and timing matches, and
    /// neither carries any per-trade metadata, since one merged tick cannot keep two distinct trade
    /// ids, conditions or exchange timestamps.
    /// </summary>
    public static bool CanAggregateConsecutiveSamePrice(Tick current, Tick next)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(next);

        // Bid and ask sizes may differ because the aggregate sums them.
        return current.Symbol.Equals(next.Symbol) &&
               current.TickType == next.TickType &&
               current.Price == next.Price &&
               current.UpdatesHighLow == next.UpdatesHighLow &&
               current.UpdatesOpenClose == next.UpdatesOpenClose &&
               current.UpdatesVolume == next.UpdatesVolume &&
               current.IntradayPriceFlags == next.IntradayPriceFlags &&
               current.Aggressor == next.Aggressor &&
               current.SizeScale == next.SizeScale &&
               current.BidPrice == next.BidPrice &&
               current.AskPrice == next.AskPrice &&
               current.TradeConditions is null &&
               next.TradeConditions is null &&
               current.TradeCorrection is null &&
               next.TradeCorrection is null &&
               current.TradeExchange is null &&
               next.TradeExchange is null &&
               current.TradeId is null &&
               next.TradeId is null &&
               current.TradeSequenceNumber is null &&
               next.TradeSequenceNumber is null &&
               current.SipTimestampNanoseconds is null &&
               next.SipTimestampNanoseconds is null &&
               current.ParticipantTimestampNanoseconds is null &&
               next.ParticipantTimestampNanoseconds is null &&
               current.TrfTimestampNanoseconds is null &&
               next.TrfTimestampNanoseconds is null &&
               SameBarMinute(current.Timestamp, next.Timestamp);
    }

    /// <summary>
    /// Merges next into current; the caller must pass them in time order, because the result keeps
    /// current's timestamp and only widens the end timestamp.
    /// </summary>
    public static Tick AggregateConsecutiveSamePrice(Tick current, Tick next)
    {
        if (!CanAggregateConsecutiveSamePrice(current, next))
            throw new ArgumentException("Only normalized ticks with the same bar timestamp can be aggregated.", nameof(next));

        // Per-trade metadata is not passed because CanAggregateConsecutiveSamePrice has already
        // required it to be null on both ticks.
        return new Tick(
            current.Symbol,
            current.Timestamp,
            current.TickType,
            current.Price,
            AddSaturated(current.Size, next.Size),
            current.BidPrice,
            current.AskPrice,
            AddSaturated(current.BidSize, next.BidSize),
            AddSaturated(current.AskSize, next.AskSize),
            next.AggregateEndTimestamp > current.AggregateEndTimestamp ? next.AggregateEndTimestamp : current.AggregateEndTimestamp,
            AddSaturated(current.SourceTickCount, next.SourceTickCount),
            updatesHighLow: current.UpdatesHighLow,
            updatesOpenClose: current.UpdatesOpenClose,
            updatesVolume: current.UpdatesVolume,
            sizeScale: current.SizeScale)
        {
            Aggressor = current.Aggressor,
            IntradayPriceFlags = current.IntradayPriceFlags,
            VolumeKind = current.VolumeKind == next.VolumeKind ? current.VolumeKind : BarVolumeKind.Unknown
        };
    }

    /// <summary>
    /// Trade ticks and one-sided quotes fall back to the stored Price, which QuoteSnapshot sets to
    /// 0 for a one-sided book.
    /// </summary>
    public decimal MidPrice => TickType == TickType.Quote && AskPrice.HasValue && BidPrice.HasValue
        ? (BidPrice.Value + AskPrice.Value) / 2
        : Price;

    /// <summary>
    /// Zero whenever either side is missing or the tick is a trade.
    /// </summary>
    public decimal Spread => TickType == TickType.Quote && BidPrice.HasValue && AskPrice.HasValue
        ? AskPrice.Value - BidPrice.Value
        : 0;

    /// <summary>
    /// Quotes print bid x ask; an absent side prints as empty text.
    /// </summary>
    public override string ToString() =>
        TickType == TickType.Trade
            ? $"{Symbol}: {Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Price} (Size: {Size})"
            : $"{Symbol}: {Timestamp:yyyy-MM-dd HH:mm:ss.fff} {BidPrice} x {AskPrice}";

    /// <summary>
    /// Compares calendar components down to the minute and ignores seconds and DateTimeKind, so
    /// 09:30:00.1 and 09:30:59.9 match while 09:30:59 and 09:31:00 do not.
    /// </summary>
    private static bool SameBarMinute(DateTime left, DateTime right)
        => left.Year == right.Year &&
           left.Month == right.Month &&
           left.Day == right.Day &&
           left.Hour == right.Hour &&
           left.Minute == right.Minute;

    /// <summary>
    /// Returns null only when both inputs are null; otherwise null counts as zero.
    /// </summary>
    private static long? AddSaturated(long? left, long? right)
        => left.HasValue || right.HasValue ? AddSaturated(left.GetValueOrDefault(), right.GetValueOrDefault()) : null;

    /// <summary>
    /// Adds in 64 bits so the sum cannot overflow, then caps at int.MaxValue; source counts are
    /// always at least 1, so the sum is never negative.
    /// </summary>
    private static int AddSaturated(int left, int right)
    {
        long total = (long)left + right;
        return total > int.MaxValue ? int.MaxValue : (int)total;
    }

    private static long AddSaturated(long left, long right)
    {
        // Tests against the remaining headroom before adding, so the sum itself never overflows;
        // for example left long.MaxValue - 5 plus right 10 returns long.MaxValue, and the negative
        // case clamps to long.MinValue the same way.
        return left > 0 && right > long.MaxValue - left ? long.MaxValue :
            left < 0 && right < long.MinValue - left ? long.MinValue :
            left + right;
    }
}
