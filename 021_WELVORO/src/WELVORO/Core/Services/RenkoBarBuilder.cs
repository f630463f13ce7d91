using WELVORO.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Core.Services;

/// <summary>
/// Renko Projection: turns an arbitrary stream of price-point bars into a
/// continuous stream of uniformly *price-range-sized* Renko brick bars.
///
/// <para>Each source bar is replayed as its open, high, low and close prices
/// in a plausible intra-bar order. A bullish bar (close at or above open)
/// goes open → low → high → close, and a bearish bar goes
/// open → high → low → close. Every price is then fed through a
/// <see cref="RenkoBarBuilder"/>, which emits contiguous bricks whose body is
/// exactly one brick size. Only the close event carries the source bar's
/// volume. That volume is split evenly across the bricks the close forms,
/// and the last of them also takes the integer-division remainder.</para>
/// </summary>
public static class RenkoBarProjector
{
    /// <summary>
    /// Transforms an arbitrary series of price-point bars into Renko bricks of a fixed
    /// <paramref name="brickSize"/>, preserving chronological order. A non-positive
    /// brick size yields an empty result.
    /// </summary>
    public static List<Bar> Project(IEnumerable<Bar> sourceBars, decimal brickSize)
    {
        var result = new List<Bar>();
        // Checked here because the builder constructor would throw for this size.
        if (brickSize <= 0m)
            return result;

        var builder = new RenkoBarBuilder(brickSize);
        // OrderBy is a stable sort, so bars with equal timestamps keep their input order. One
        // builder spans all bars, so brick state carries from bar to bar.
        foreach (var bar in sourceBars.OrderBy(b => b.Timestamp))
            result.AddRange(builder.AddSourceBar(bar));
        return result;
    }
}

/// <summary>
/// Incrementally renders a stream of price-point bars as fixed-size Renko bricks, one
/// price at a time. This is the engine behind <see cref="RenkoBarProjector.Project"/>
/// and can also continue an existing brick series across separate batches of prices.
/// </summary>
/// <remarks>
/// The first price seen anchors the series at the brick grid (the highest multiple of
/// the brick size at or below that price). A brick continues the current direction
/// once the price has moved one full brick beyond the last close. A reversal needs
/// two full bricks, and its first brick opens one brick from the last close. Prices
/// that produce no brick are dropped.
/// </remarks>
public sealed class RenkoBarBuilder
{
    private decimal? lastBrickClose;   // close of the most recently emitted brick
    private int lastDirection;         // +1 upward, -1 downward, 0 = no direction yet

    /// <summary>A builder with no prior brick (the first price it sees sets the initial close).</summary>
    public RenkoBarBuilder(decimal brickSize)
    {
        if (brickSize <= 0m)
            throw new ArgumentOutOfRangeException(nameof(brickSize), "Renko brick size must be positive.");
        BrickSize = brickSize;
    }

    /// <summary>
    /// A builder that continues an existing brick series from
    /// <paramref name="lastBrickClose"/> in direction <paramref name="lastDirection"/>,
    /// so the chart stays gap-free across separately delivered batches of prices.
    /// </summary>
    public RenkoBarBuilder(decimal brickSize, decimal lastBrickClose, int lastDirection)
        : this(brickSize)
    {
        // Neither value is checked. The close is not snapped to the grid, any positive direction
        // continues upward, any negative one downward, and 0 acts as no direction yet.
        this.lastBrickClose = lastBrickClose;
        this.lastDirection = lastDirection;
    }

    /// <summary>The fixed Renko brick size this builder renders.</summary>
    public decimal BrickSize { get; }

    /// <summary>Renders the bricks produced by one source bar's O/H/L/C events, chronologically.</summary>
    public List<Bar> AddSourceBar(Bar sourceBar)
    {
        ArgumentNullException.ThrowIfNull(sourceBar);

        var bricks = new List<Bar>();
        var symbol = sourceBar.Symbol;
        var timestamp = sourceBar.Timestamp;
        var volume = sourceBar.Volume;
        var timeframe = sourceBar.Timeframe;

        // Feed each O/H/L/C event through the tick path in a plausible
        // chronological order; only the close carries the bar's volume.
        bricks.AddRange(AddPricePoint(symbol, timestamp, sourceBar.Open, 0, timeframe, sourceBar.VolumeScale));
        // A flat bar (close equal to open) is replayed in the bullish order, low before high.
        if (sourceBar.Close >= sourceBar.Open)
        {
            bricks.AddRange(AddPricePoint(symbol, timestamp, sourceBar.Low, 0, timeframe, sourceBar.VolumeScale));
            bricks.AddRange(AddPricePoint(symbol, timestamp, sourceBar.High, 0, timeframe, sourceBar.VolumeScale));
        }
        else
        {
            bricks.AddRange(AddPricePoint(symbol, timestamp, sourceBar.High, 0, timeframe, sourceBar.VolumeScale));
            bricks.AddRange(AddPricePoint(symbol, timestamp, sourceBar.Low, 0, timeframe, sourceBar.VolumeScale));
        }
        bricks.AddRange(AddPricePoint(symbol, timestamp, sourceBar.Close, volume, timeframe, sourceBar.VolumeScale));

        // Stamp each brick with the source bar's VolumeKind.
        return bricks.Select(b => new Bar(
            b.Symbol, b.Timestamp, b.Open, b.High, b.Low, b.Close, b.Volume,
            b.Timeframe, 0, null, null, b.VolumeScale)
        { VolumeKind = sourceBar.VolumeKind }).ToList();
    }

    /// <summary>
    /// Renders a single price tick as every Renko brick that should close at it,
    /// chronologically. Each emitted brick spans exactly one brick size and opens
    /// where the previous one closed.
    /// </summary>
    public List<Bar> AddPricePoint(Symbol symbol, DateTime timestamp, decimal price, long volume, Timeframe timeframe) =>
        AddPricePoint(symbol, timestamp, price, volume, timeframe, volumeScale: null);

    /// <summary>
    /// Stamps each emitted brick with <paramref name="volumeScale"/> (1 when not given).
    /// </summary>
    public List<Bar> AddPricePoint(Symbol symbol, DateTime timestamp, decimal price,
                                    long volume, Timeframe timeframe, long? volumeScale) =>
        AddPricePoint(symbol, timestamp, price, volume, timeframe, volumeScale,
            BarVolumeSemantics.ResolveKind(symbol));

    /// <summary>
    /// Explicit-kind overload for callers that know the authoritative per-stream
    /// VolumeKind.
    /// </summary>
    public List<Bar> AddPricePoint(Symbol symbol, DateTime timestamp, decimal price,
                                    long volume, Timeframe timeframe, long? volumeScale,
                                    BarVolumeKind volumeKind)
    {
        var bricks = new List<Bar>();
        if (lastBrickClose == null)
        {
            // The first price only anchors the series on the brick grid and never forms a brick.
            // With brick size 10, a price of 37 anchors at 30 and -3 anchors at -10.
            lastBrickClose = Floor(price);
            return bricks;
        }

        // The loops work on a local copy, and lastBrickClose is updated only when at least one
        // brick is emitted.
        var baseClose = lastBrickClose.Value;
        var segments = new List<(decimal Open, decimal Close)>();
        if (lastDirection == 0)
        {
            // No direction yet: the first full-brick move in either way sets it.
            while (price >= baseClose + BrickSize)
            {
                var next = baseClose + BrickSize;
                segments.Add((baseClose, next));
                baseClose = next;
                lastDirection = 1;
            }
            // Downward bricks need the price strictly below the next level, while upward bricks
            // accept equality. From 30 with size 10, a price of 40 forms an up brick but 20 forms
            // none until the price drops below 20. At most one of these loops runs, because after
            // the upward loop the price is at or above baseClose.
            while (price < baseClose - BrickSize)
            {
                var next = baseClose - BrickSize;
                segments.Add((baseClose, next));
                baseClose = next;
                lastDirection = -1;
            }
        }
        else if (lastDirection > 0)
        {
            // Continuation: one brick per full brick size of advance.
            while (price >= baseClose + BrickSize)
            {
                var next = baseClose + BrickSize;
                segments.Add((baseClose, next));
                baseClose = next;
            }

            // Reversal needs two bricks; the first opens one brick below the last close.
            if (price < baseClose - BrickSize * 2)
            {
                var reversalOpen = baseClose - BrickSize;
                var reversalClose = baseClose - BrickSize * 2;
                segments.Add((reversalOpen, reversalClose));
                baseClose = reversalClose;
                lastDirection = -1;

                while (price < baseClose - BrickSize)
                {
                    var next = baseClose - BrickSize;
                    segments.Add((baseClose, next));
                    baseClose = next;
                }
            }
        }
        else
        {
            // Continuation: one brick per full brick size of decline.
            while (price < baseClose - BrickSize)
            {
                var next = baseClose - BrickSize;
                segments.Add((baseClose, next));
                baseClose = next;
            }

            // Reversal needs two bricks; the first opens one brick above the last close.
            if (price >= baseClose + BrickSize * 2)
            {
                var reversalOpen = baseClose + BrickSize;
                var reversalClose = baseClose + BrickSize * 2;
                segments.Add((reversalOpen, reversalClose));
                baseClose = reversalClose;
                lastDirection = 1;

                while (price >= baseClose + BrickSize)
                {
                    var next = baseClose + BrickSize;
                    segments.Add((baseClose, next));
                    baseClose = next;
                }
            }
        }

        // The price's volume is dropped with it, so a source bar's volume is lost when its close
        // forms no brick.
        if (segments.Count == 0)
        {
            // Hold-in-brick: no brick, drop the price.
            return bricks;
        }

        lastBrickClose = baseClose;

        // Split the tick's volume evenly over its bricks; the last one also takes the remainder.
        var perBrickVolume = volume / segments.Count;
        var remainder = volume % segments.Count;
        for (var index = 0; index < segments.Count; index++)
        {
            var segment = segments[index];
            var brickVolume = perBrickVolume + (index == segments.Count - 1 ? remainder : 0L);
            // A brick's range is exactly its body, so it has no wicks in either direction.
            var high = Math.Max(segment.Open, segment.Close);
            var low = Math.Min(segment.Open, segment.Close);
            bricks.Add(new Bar(symbol, timestamp, segment.Open, high, low, segment.Close,
                brickVolume, timeframe, 0, null, null, volumeScale ?? 1L) { VolumeKind = volumeKind });
        }

        return bricks;
    }

    /// <summary>Highest multiple of the brick size at or below <paramref name="price"/> (unanchored floor).</summary>
    private decimal Floor(decimal price) => Math.Floor(price / BrickSize) * BrickSize;
}
