/*
 * Converts a market-by-order snapshot to and from transport objects that carry price levels, each
 * holding totals and a list of individual orders. From copies outward and caps both the number of
 * levels per side and the number of orders per level. ToSnapshot checks the header fields and
 * rebuilds each side through FromLevels, which validates every level and order and throws
 * InvalidDataException on the first bad one. An IsOwn value of false is sent as null and read back
 * as false.
 */
using WELVORO.Core.MarketData;

namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerMarketByOrderEntryDto
{
    public required string OrderId { get; init; }
    public required long Size { get; init; }
    public required int QueuePriority { get; init; }
    /// <summary>
    /// Only true or null is written by From. On read, both null and false become false.
    /// </summary>
    public bool? IsOwn { get; init; }
}

public sealed class LiveBrokerMarketByOrderLevelDto
{
    public required decimal Price { get; init; }
    public required long TotalSize { get; init; }
    public required int TotalOrders { get; init; }
    public required List<LiveBrokerMarketByOrderEntryDto> Orders { get; init; }
}

public sealed class LiveBrokerMarketByOrderEvent
{
    public required long SymbolId { get; init; }
    public required long TimestampUnixMilliseconds { get; init; }
    public required long Sequence { get; init; }
    public required List<LiveBrokerMarketByOrderLevelDto> Bids { get; init; }
    public required List<LiveBrokerMarketByOrderLevelDto> Asks { get; init; }

    /// <summary>
    /// Negative limits are clamped to zero. Levels and orders keep their snapshot order, and only
    /// the leading ones are kept.
    /// </summary>
    public static LiveBrokerMarketByOrderEvent From(
        MarketByOrderSnapshot snapshot,
        int maxLevels = 100,
        int maxOrdersPerLevel = 1000)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        int levelLimit = Math.Max(0, maxLevels);
        int orderLimit = Math.Max(0, maxOrdersPerLevel);
        return new LiveBrokerMarketByOrderEvent
        {
            SymbolId = snapshot.SymbolId,
            TimestampUnixMilliseconds = snapshot.TimestampUnixMilliseconds,
            Sequence = snapshot.Sequence,
            Bids = snapshot.Bids.Take(levelLimit).Select(level => ToLevelDto(level, orderLimit)).ToList(),
            Asks = snapshot.Asks.Take(levelLimit).Select(level => ToLevelDto(level, orderLimit)).ToList()
        };
    }

    /// <summary>
    /// TotalSize and TotalOrders are copied unchanged even when Orders is cut short. For example,
    /// 1500 orders with a cap of 1000 sends 1000 entries with TotalOrders still 1500. That passes
    /// the Orders.Count &lt;= TotalOrders check on read.
    /// </summary>
    private static LiveBrokerMarketByOrderLevelDto ToLevelDto(MarketByOrderLevel level, int maxOrdersPerLevel)
    {
        return new LiveBrokerMarketByOrderLevelDto
        {
            Price = level.Price,
            TotalSize = level.TotalSize,
            TotalOrders = level.TotalOrders,
            Orders = level.Orders.Take(maxOrdersPerLevel).Select(order => new LiveBrokerMarketByOrderEntryDto
            {
                OrderId = order.OrderId,
                Size = order.Size,
                QueuePriority = order.QueuePriority,
                IsOwn = order.IsOwn ? true : null
            }).ToList()
        };
    }

    /// <summary>
    /// The header is checked first. Bids are then converted before Asks, so a fault in Bids is the
    /// one reported when both sides are bad.
    /// </summary>
    public MarketByOrderSnapshot ToSnapshot()
    {
        if (SymbolId <= 0 || TimestampUnixMilliseconds < 0 || Sequence < 0)
        {
            throw new InvalidDataException("Live broker market-by-order SymbolId must be positive, and TimestampUnixMilliseconds and Sequence must be 0 or greater.");
        }

        return new MarketByOrderSnapshot
        {
            SymbolId = SymbolId,
            TimestampUnixMilliseconds = TimestampUnixMilliseconds,
            Sequence = Sequence,
            Bids = FromLevels(Bids, "Bids"),
            Asks = FromLevels(Asks, "Asks")
        };
    }

    /// <summary>
    /// Builds a new list in input order and fails the whole side on the first invalid level or
    /// order.
    /// </summary>
    private static List<MarketByOrderLevel> FromLevels(List<LiveBrokerMarketByOrderLevelDto>? levels, string side)
    {
        if (levels == null || levels.Count > 100)
        {
            throw new InvalidDataException($"Live broker market-by-order {side} is missing or exceeds {100} levels.");
        }

        var converted = new List<MarketByOrderLevel>(levels.Count);
        foreach (LiveBrokerMarketByOrderLevelDto level in levels)
        {
            // Listed orders may be fewer than TotalOrders but not more. A level with TotalOrders 3
            // and four entries is rejected, as is any level with more than 1000 entries.
            if (level == null
                || level.TotalSize < 0
                || level.TotalOrders < 0
                || level.Orders == null
                || level.Orders.Count > level.TotalOrders
                || level.Orders.Count > 1000)
            {
                throw new InvalidDataException("Live broker market-by-order " + side + " contains an invalid level.");
            }

            var orders = new List<MarketByOrderEntry>(level.Orders.Count);
            foreach (LiveBrokerMarketByOrderEntryDto order in level.Orders)
            {
                // QueuePriority is not checked, so any int value is accepted.
                if (order == null || string.IsNullOrEmpty(order.OrderId) || order.Size < 0)
                {
                    throw new InvalidDataException("Live broker market-by-order " + side + " contains an invalid order entry.");
                }

                // A null IsOwn from the transport object becomes false.
                orders.Add(new MarketByOrderEntry(order.OrderId, order.Size, order.QueuePriority)
                {
                    IsOwn = order.IsOwn ?? false
                });
            }

            converted.Add(new MarketByOrderLevel(level.Price, level.TotalSize, level.TotalOrders, orders));
        }

        return converted;
    }
}
