namespace WELVORO.Core.Models;

/// <summary>
/// Checks that an order's fields agree with its status, so that no order in an impossible state
/// is created, copied by a transition, loaded from JSON or recovered from a broker.
/// </summary>
public static class OrderLifecycleValidator
{
    /// <summary>Throws <see cref="InvalidOperationException"/> when the order's state is inconsistent.</summary>
    public static void Validate(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.Quantity <= 0)
            Fail(order, "quantity must be positive");
        if (order.FilledQuantity < 0 || order.FilledQuantity > order.Quantity)
            Fail(order, "filled quantity must lie between zero and the order quantity");
        if (order.FilledQuantity > 0 && order.FillPrice is null)
            Fail(order, "a filled quantity needs a fill price");
        if (order.Type is OrderType.Limit or OrderType.StopLimit && order.LimitPrice is null)
            Fail(order, "a limit order needs a limit price");
        if (order.Type is OrderType.Stop or OrderType.StopLimit && order.StopPrice is null)
            Fail(order, "a stop order needs a stop price");

        switch (order.Status)
        {
            case OrderStatus.Filled when order.FilledQuantity != order.Quantity || order.FilledTime is null:
                Fail(order, "a filled order must be filled in full and carry its fill time");
                break;
            case OrderStatus.PartiallyFilled when order.FilledQuantity <= 0 || order.FilledQuantity >= order.Quantity:
                Fail(order, "a partially filled order must have a filled quantity below the order quantity");
                break;
            case OrderStatus.Triggered when order.Type != OrderType.Stop || order.TriggeredTime is null:
                Fail(order, "only a stop order is triggered, and it carries its trigger time");
                break;
            case OrderStatus.Cancelled or OrderStatus.Rejected when order.CancelledTime is null:
                Fail(order, "a cancelled or rejected order carries its time");
                break;
            case OrderStatus.Expired when order.ExpiredTime is null:
                Fail(order, "an expired order carries its expiry time");
                break;
        }
    }

    /// <summary>
    /// Checks an order that is to be kept working: a consistent order that is still open, with
    /// quantity left and positive prices.
    /// </summary>
    public static void ValidatePendingRecovery(Order order)
    {
        Validate(order);
        if (order.Status is not (OrderStatus.Pending or OrderStatus.Submitted or OrderStatus.Triggered or OrderStatus.PartiallyFilled))
            Fail(order, $"a pending order cannot be in status {order.Status}");
        if (order.RemainingQuantity <= 0)
            Fail(order, "a pending order needs quantity left to fill");
        if (order.LimitPrice is <= 0 || order.StopPrice is <= 0)
            Fail(order, "a pending order's prices must be positive");
    }

    private static void Fail(Order order, string rule) =>
        throw new InvalidOperationException($"Order {order.Id}: {rule}.");
}
