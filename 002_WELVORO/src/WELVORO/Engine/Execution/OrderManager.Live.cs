using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Execution;

/// <summary>What a run driven from outside asks of the orders: the last margin refusal, the margin an opening takes, and a fill of a resting order at a price it was matched at.</summary>
public sealed partial class OrderManager
{
    /// <summary>The last order refused for margin; null until one is.</summary>
    public MarginRefusal? LastMarginRefusal { get; private set; }

    /// <summary>The margin opening quantity at price takes, in the account's currency.</summary>
    public decimal CalculateOpeningMargin(Symbol symbol, decimal quantity, decimal price) =>
        ConvertProfitToAccount(symbol, NativeEngine.CalculateRequiredMargin(quantity, price, GetContractSize(symbol), GetLeverage(symbol)), _executionTime);

    /// <summary>
    /// Fills a resting order whole at price; false when no pending order has the id or the
    /// quantity is not what it has left, as a part fill is not run here.
    /// </summary>
    public bool ApplySimulatedFillDelta(long orderId, decimal quantity, decimal price, DateTime time)
    {
        var order = _pendingOrders.FirstOrDefault(candidate => candidate.Id == orderId);
        if (order is null || quantity != order.RemainingQuantity)
            return false;
        RemovePending(order);
        FillOrder(order, price, time);
        return true;
    }

    /// <summary>
    /// A copy of the symbol's stop and target. Protection is kept per symbol (netting), so a hedge
    /// position id has none.
    /// </summary>
    public PositionProtection? GetProtectionSnapshot(Symbol symbol, long? positionId = null)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        if (positionId.HasValue || !_positionProtections.TryGetValue(symbol, out var protection))
            return null;

        return new PositionProtection
        {
            Symbol = protection.Symbol,
            StopLoss = protection.StopLoss,
            TakeProfit = protection.TakeProfit,
            IsLong = protection.IsLong,
            SetBarTime = protection.SetBarTime
        };
    }

    /// <summary>
    /// An order recovered from the broker after a restart, kept in the book as it stands and only
    /// once; a working one also waits with the pending orders.
    /// </summary>
    public void InjectRecoveredPendingOrder(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (_orderHistoryIndexById.ContainsKey(order.Id))
            return;

        StoreOrder(order);
        if (order.Status is not (OrderStatus.Submitted or OrderStatus.Triggered or OrderStatus.PartiallyFilled))
            return;

        _pendingOrders.Add(order);
        _pendingOrdersById[order.Id] = order;
        if (!_pendingOrdersBySymbol.TryGetValue(order.Symbol, out var symbolOrders))
            _pendingOrdersBySymbol[order.Symbol] = symbolOrders = new List<Order>();
        symbolOrders.Add(order);
    }
}
