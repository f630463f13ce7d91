/*
 * Moves a snapshot of protection orders for one symbol between LiveBrokerProtectionOrder and a
 * serializable form with init-only properties. From caps the list and maps each order to a DTO.
 * ToOrders reverses this: it rejects a snapshot whose symbol or sequence is invalid, or whose list
 * is missing, oversized or holds a null, then validates each record through ToOrder.
 */
using System.IO;

namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerProtectionOrdersPayload
{
    public const int MaximumOrders = 500;
    public long SymbolId { get; init; }
    public long Sequence { get; init; }
    public List<LiveBrokerProtectionOrderDto> Orders { get; init; } = [];

    public static LiveBrokerProtectionOrdersPayload From(
        long symbolId,
        long sequence,
        IEnumerable<LiveBrokerProtectionOrder> orders) => new()
    {
        SymbolId = symbolId,
        Sequence = sequence,
        Orders = orders.Take(MaximumOrders).Select(LiveBrokerProtectionOrderDto.From).ToList()
    };

    public IReadOnlyList<LiveBrokerProtectionOrder> ToOrders(long expectedSymbolId)
    {
        // A non-positive SymbolId is rejected even when the caller expects that value.
        if (SymbolId <= 0 || SymbolId != expectedSymbolId)
        {
            throw new InvalidDataException("Protection snapshot contradicts the configured listener.");
        }

        if (Sequence <= 0)
        {
            throw new InvalidDataException("Protection snapshot has no delivery sequence.");
        }

        if (Orders is null || Orders.Count > MaximumOrders)
        {
            throw new InvalidDataException("Protection snapshot order list is absent or oversized.");
        }

        // Each entry is converted with the snapshot's SymbolId, so every order must carry the same
        // symbol as the snapshot.
        return Orders.Select(order => (order ?? throw new InvalidDataException(
                "Protection snapshot contains no order record.")).ToOrder(SymbolId))
            .ToList();
    }
}

public sealed class LiveBrokerProtectionOrderDto
{
    public long OrderId { get; init; }
    public long SymbolId { get; init; }
    public bool IsBuy { get; init; }
    public long Volume { get; init; }
    public decimal? StopPrice { get; init; }
    public decimal? LimitPrice { get; init; }
    public long? ParentOrderId { get; init; }
    public bool AlgorithmBracket { get; init; }

    public static LiveBrokerProtectionOrderDto From(LiveBrokerProtectionOrder order) => new()
    {
        OrderId = order.OrderId,
        SymbolId = order.SymbolId,
        IsBuy = order.IsBuy,
        Volume = order.Volume,
        StopPrice = order.StopPrice,
        LimitPrice = order.LimitPrice,
        ParentOrderId = order.ParentOrderId,
        AlgorithmBracket = order.AlgorithmBracket
    };

    public LiveBrokerProtectionOrder ToOrder(long symbolId)
    {
        // ParentOrderId may be null, since the lifted comparison null <= 0 is false; when present
        // it must be positive. A Volume of zero passes, and at least one of stop or limit price
        // must be set.
        if (OrderId <= 0 || SymbolId != symbolId || Volume < 0 ||
            (!StopPrice.HasValue && !LimitPrice.HasValue) ||
            ParentOrderId <= 0)
        {
            throw new InvalidDataException("Protection order record contains invalid broker state.");
        }

        return new LiveBrokerProtectionOrder(
            OrderId,
            SymbolId,
            IsBuy,
            Volume,
            StopPrice,
            LimitPrice,
            ParentOrderId,
            AlgorithmBracket);
    }
}
