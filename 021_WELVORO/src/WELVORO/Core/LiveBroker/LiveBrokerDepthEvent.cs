/*
 * Converts a depth-of-book snapshot to and from a transport object of plain per-level entries
 * carrying price, size and optional order count. From copies a DepthSnapshot outward, keeping the
 * leading levels of each side up to a cap. ToSnapshot checks the header fields, both sides and the
 * size scale, throwing InvalidDataException on the first failure, then rebuilds a DepthSnapshot.
 */
using WELVORO.Core.MarketData;

namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerDepthEvent
{
    public long SizeScale { get; init; } = 1;
    public required long SymbolId { get; init; }
    public required long TimestampUnixMilliseconds { get; init; }
    public required long Sequence { get; init; }
    public required bool HasOrderCounts { get; init; }
    public required List<LiveBrokerDepthLevelDto> Bids { get; init; }
    public required List<LiveBrokerDepthLevelDto> Asks { get; init; }

    /// <summary>
    /// Keeps levels in snapshot order and takes the first maxLevels of each side. ToSnapshot
    /// rejects more than 100 per side, so a larger cap can produce an event that won't convert
    /// back.
    /// </summary>
    public static LiveBrokerDepthEvent From(DepthSnapshot snapshot, int maxLevels = 100)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A negative cap is clamped to zero, so maxLevels = -5 yields empty Bids and Asks rather
        // than an exception from Take.
        int limit = Math.Max(0, maxLevels);
        return new LiveBrokerDepthEvent
        {
            SymbolId = snapshot.SymbolId,
            SizeScale = snapshot.SizeScale,
            TimestampUnixMilliseconds = snapshot.TimestampUnixMilliseconds,
            Sequence = snapshot.Sequence,
            HasOrderCounts = snapshot.HasOrderCounts,
            Bids = snapshot.Bids.Take(limit).Select(static level => new LiveBrokerDepthLevelDto
            {
                Price = level.Price,
                Size = level.Size,
                OrderCount = level.OrderCount
            }).ToList(),
            Asks = snapshot.Asks.Take(limit).Select(static level => new LiveBrokerDepthLevelDto
            {
                Price = level.Price,
                Size = level.Size,
                OrderCount = level.OrderCount
            }).ToList()
        };
    }

    public DepthSnapshot ToSnapshot()
    {
        // A SymbolId of 0 fails here, while a timestamp or sequence of 0 is accepted.
        if (SymbolId <= 0 || TimestampUnixMilliseconds < 0 || Sequence < 0)
        {
            throw new InvalidDataException("Live broker depth SymbolId must be positive, and TimestampUnixMilliseconds and Sequence must be 0 or greater.");
        }

        ValidateLevels(Bids, "Bids");
        ValidateLevels(Asks, "Asks");

        // SizeScale defaults to 1 when left unset, so only an explicit zero or negative value
        // reaches this throw. Level errors are reported before this check.
        if (SizeScale <= 0)
        {
            throw new InvalidDataException("Live broker depth SizeScale must be positive.");
        }

        return new DepthSnapshot
        {
            SizeScale = SizeScale,
            SymbolId = SymbolId,
            TimestampUnixMilliseconds = TimestampUnixMilliseconds,
            Sequence = Sequence,
            HasOrderCounts = HasOrderCounts,
            Bids = Bids.Select(static level => new DepthLevel(level.Price, level.Size, level.OrderCount)).ToList(),
            Asks = Asks.Select(static level => new DepthLevel(level.Price, level.Size, level.OrderCount)).ToList()
        };
    }

    /// <summary>
    /// Throws for a null list, more than 100 entries, a null entry, a negative size or a negative
    /// order count.
    /// </summary>
    private static void ValidateLevels(List<LiveBrokerDepthLevelDto>? levels, string side)
    {
        if (levels == null || levels.Count > 100)
        {
            throw new InvalidDataException($"Live broker depth {side} is missing or exceeds {100} levels.");
        }

        foreach (LiveBrokerDepthLevelDto level in levels)
        {
            // OrderCount is nullable, and the pattern never matches null, so levels without a
            // count pass.
            if (level == null || level.Size < 0 || level.OrderCount is < 0)
            {
                throw new InvalidDataException("Live broker depth " + side + " contains an invalid level.");
            }
        }
    }
}
