using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data;

namespace WELVORO.Engine;

/// <summary>
/// Adjusted/raw bridge for pricing future contracts that are spliced into one continuous series.
///
/// Segment i is the interval between raw boundary i-1 and boundary i, where boundaries are the
/// roll instants. Segment 0 is before the first roll and the last segment is after the last roll.
///
/// Additive makes FromPrice + offset == ToPrice; ratio multiplies by ToPrice / FromPrice.
/// Any other mode maps raw prices to themselves.
/// </summary>
public sealed class ContinuousFuturesPriceMap
{
    private readonly FuturesRollEvent[] _rolls;
    private readonly DateTime[] _rollTimes;
    private readonly decimal[] _offsets;
    private readonly decimal[] _factors;
    private readonly decimal _tickSize;
    private readonly ContinuousContractAdjustment _adjustment;

    public ContinuousFuturesPriceMap(
        IReadOnlyList<FuturesRollEvent> rolls,
        ContinuousContractAdjustment mode,
        decimal tickSize)
    {
        ArgumentNullException.ThrowIfNull(rolls);
        if (rolls.Count == 0)
            throw new ArgumentException("A continuous futures map requires at least one roll instant.", nameof(rolls));
        if (!Enum.IsDefined(mode))
            throw new ArgumentOutOfRangeException(nameof(mode));

        // Sorted so the backward accumulation below and the binary search in SegmentAt both see
        // rolls in time order. OrderBy keeps input order for equal instants.
        _rolls = rolls.OrderBy(r => r.RollTimeUtc).ToArray();
        _rollTimes = _rolls.Select(r => r.RollTimeUtc).ToArray();
        _adjustment = mode;
        // A non-positive tick size is stored as 0, which turns off rounding in Tick.
        _tickSize = tickSize > 0m ? tickSize : 0m;
        // There is one more slot than rolls. The last segment keeps offset 0 and factor 1, so
        // prices after the final roll are already raw.
        _offsets = new decimal[_rolls.Length + 1];
        _factors = new decimal[_rolls.Length + 1];
        _factors[^1] = 1m;

        // Walking backward makes each earlier segment accumulate every later roll gap. For
        // example, gaps of +2 then +5 give offsets 7, 5 and 0.
        for (var rollIndex = _rolls.Length - 1; rollIndex >= 0; rollIndex--)
        {
            var roll = _rolls[rollIndex];
            _offsets[rollIndex] = mode == ContinuousContractAdjustment.BackAdjustedDifference
                ? _offsets[rollIndex + 1] + (roll.ToPrice - roll.FromPrice)
                : 0m;

            if (mode == ContinuousContractAdjustment.BackAdjustedRatio)
            {
                if (roll.FromPrice <= 0m || roll.ToPrice <= 0m)
                {
                    throw new ArgumentException(
                        $"Ratio adjustment requires positive prices at {roll.FromSymbol} -> {roll.ToSymbol}.",
                        nameof(rolls));
                }

                // For example, a single roll from 100 to 110 gives segment 0 a factor of 1.1.
                _factors[rollIndex] = _factors[rollIndex + 1] * (roll.ToPrice / roll.FromPrice);
            }
            else
            {
                _factors[rollIndex] = 1m;
            }
        }
    }

    public ContinuousContractAdjustment Mode => _adjustment;
    public IReadOnlyList<FuturesRollEvent> Rolls => _rolls;
    public int SegmentCount => _rolls.Length + 1;

    /// <summary>
    /// Segment containing a UTC instant, using inclusive lower / exclusive upper interval membership.
    /// When the instant equals a roll boundary, the segment after the last roll at that instant is returned.
    /// </summary>
    public int SegmentAt(DateTime timeUtc)
    {
        // BinarySearch may land on any of several equal roll times, so the loop moves to the last
        // one. Otherwise ~index counts the rolls strictly earlier than the instant.
        var index = Array.BinarySearch(_rollTimes, timeUtc);
        if (index >= 0)
        {
            while (index + 1 < _rollTimes.Length && _rollTimes[index + 1] == timeUtc)
                index++;
            return index + 1;
        }
        return ~index;
    }

    public string ContractOf(int segment)
    {
        ValidateSegment(segment);
        // Segment 0 trades the first roll's outgoing contract, and later segments trade the
        // incoming contract of the preceding roll.
        return segment == 0 ? _rolls[0].FromSymbol : _rolls[segment - 1].ToSymbol;
    }

    public decimal OffsetOf(int segment)
    {
        ValidateSegment(segment);
        return _offsets[segment];
    }

    public decimal FactorOf(int segment)
    {
        ValidateSegment(segment);
        return _factors[segment];
    }

    public decimal ToRaw(decimal adjusted, int segment)
    {
        decimal raw;
        ValidateSegment(segment);

        // Only the ratio path snaps to the tick grid, and ToAdjusted never does. Skipping factor 1
        // leaves unshifted prices unrounded.
        if (_adjustment == ContinuousContractAdjustment.BackAdjustedDifference)
            raw = adjusted - _offsets[segment];
        else if (_adjustment == ContinuousContractAdjustment.BackAdjustedRatio && _factors[segment] != 1m)
            raw = Tick(adjusted / _factors[segment]);
        else
            raw = adjusted;

        return raw;
    }

    public decimal ToAdjusted(decimal raw, int segment)
    {
        decimal adjusted;
        ValidateSegment(segment);

        if (_adjustment == ContinuousContractAdjustment.BackAdjustedDifference)
            adjusted = raw + _offsets[segment];
        else if (_adjustment == ContinuousContractAdjustment.BackAdjustedRatio && _factors[segment] != 1m)
            adjusted = raw * _factors[segment];
        else
            adjusted = raw;

        return adjusted;
    }

    /// <summary>
    /// Same market instant in another segment's raw prices. Callers use this whenever an engine's
    /// current segment changes. It has no hardcoded contract names and no symbol string matching.
    /// </summary>
    public decimal CarryRaw(decimal raw, int fromSegment, int toSegment) =>
        ToRaw(ToAdjusted(raw, fromSegment), toSegment);

    public bool IsShifted(int segment)
    {
        ValidateSegment(segment);
        var shifted = false;
        var mode = Mode;
        if (mode == ContinuousContractAdjustment.BackAdjustedDifference)
            shifted = _offsets[segment] != 0m;
        else if (mode == ContinuousContractAdjustment.BackAdjustedRatio)
            shifted = _factors[segment] != 1m;
        return shifted;
    }

    /// <summary>
    /// Convert one already-assigned OHLC bar into raw prices without changing its symbol.
    /// The bar is returned unchanged when the segment is not shifted.
    /// </summary>
    public Bar ToRawBar(Bar bar, int segment)
    {
        ArgumentNullException.ThrowIfNull(bar);
        // The same instance is returned here, so callers cannot rely on getting a copy.
        if (!IsShifted(segment))
            return bar;

        // Volumes pass through unchanged, and only prices are converted.
        BarBidAsk? sourceBidAsk = bar.SourceBidAsk;
        BarBidAsk? rawBidAsk = null;
        if (sourceBidAsk is { } quote)
        {
            rawBidAsk = new BarBidAsk(
                ToRaw(quote.BidOpen, segment), ToRaw(quote.BidHigh, segment),
                ToRaw(quote.BidLow, segment), ToRaw(quote.BidClose, segment),
                quote.BidVolume,
                ToRaw(quote.AskOpen, segment), ToRaw(quote.AskHigh, segment),
                ToRaw(quote.AskLow, segment), ToRaw(quote.AskClose, segment),
                quote.AskVolume);
        }

        return new Bar(
            bar.Symbol, bar.Timestamp,
            ToRaw(bar.Open, segment), ToRaw(bar.High, segment),
            ToRaw(bar.Low, segment), ToRaw(bar.Close, segment),
            bar.Volume, bar.Timeframe, bar.SourceTickCount,
            bar.VolumeWeightedAveragePrice is { } vwap ? ToRaw(vwap, segment) : null,
            rawBidAsk,
            bar.VolumeScale)
        {
            // VolumeKind is copied in the initializer, apart from the constructor arguments.
            VolumeKind = bar.VolumeKind
        };
    }

    /// <summary>
    /// Convert a bar into a flat close-only bar in the segment's raw prices, keeping its symbol,
    /// timestamp and volumes.
    /// </summary>
    public Bar ToRawFlatCloseBar(Bar bar, int segment)
    {
        ArgumentNullException.ThrowIfNull(bar);
        // Unlike ToRawBar, this always builds a new bar, even for an unshifted segment.
        var raw = ToRaw(bar.Close, segment);
        BarBidAsk? flatSource = null;
        if (bar.SourceBidAsk is { } source)
        {
            var bid = ToRaw(source.BidClose, segment);
            var ask = ToRaw(source.AskClose, segment);
            // Each quote side collapses to its own close.
            flatSource = new BarBidAsk(bid, bid, bid, bid, source.BidVolume, ask, ask, ask, ask, source.AskVolume);
        }
        return new Bar(
            bar.Symbol, bar.Timestamp,
            raw, raw, raw, raw,
            bar.Volume, bar.Timeframe, bar.SourceTickCount,
            bar.VolumeWeightedAveragePrice is { } vwap ? ToRaw(vwap, segment) : null,
            flatSource,
            bar.VolumeScale) { VolumeKind = bar.VolumeKind };
    }

    private decimal Tick(decimal value)
    {
        if (_tickSize <= 0m)
            return value;
        // For example, with a tick of 0.25, 100.13 / 0.25 = 400.52 rounds to 401, giving 100.25.
        // Exact halves round away from zero.
        return Math.Round(value / _tickSize, MidpointRounding.AwayFromZero) * _tickSize;
    }

    private void ValidateSegment(int segment)
    {
        // The unsigned cast turns a negative segment into a large value, so one comparison rejects
        // both ends.
        if ((uint)segment > (uint)_rolls.Length)
            throw new ArgumentOutOfRangeException(nameof(segment), segment,
                $"Continuous futures segment must be in [0, {_rolls.Length}].");
    }
}
