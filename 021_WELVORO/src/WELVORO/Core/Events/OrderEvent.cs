using System.Diagnostics.CodeAnalysis;
using WELVORO.Core.Models;

namespace WELVORO.Core.Events;

/// <summary>
/// Emitted by ExecutionEngine whenever an order changes state.
/// Subscribers: PositionManager, StrategyRunner, BrokerAdapter, TUI, ObsidianWriter.
/// </summary>
public sealed record OrderEvent : EngineEvent
{
    [SetsRequiredMembers]
    public OrderEvent(Order Order, OrderStatus PreviousStatus)
        : base(Order.SubmittedTime)
    {
        this.Order = Order;
        this.PreviousStatus = PreviousStatus;
    }

    public required Order       Order          { get; init; }
    public required OrderStatus PreviousStatus { get; init; }

    /// <summary>
    /// These test the current status only; compare with PreviousStatus to see the transition, e.g.
    /// PartiallyFilled to Filled.
    /// </summary>
    public bool IsFilled      => Order.Status == OrderStatus.Filled;
    public bool IsPartialFill => Order.Status == OrderStatus.PartiallyFilled;
    public bool IsCancelled   => Order.Status == OrderStatus.Cancelled;
    public bool IsRejected    => Order.Status == OrderStatus.Rejected;
    public bool IsExpired     => Order.Status == OrderStatus.Expired;

    /// <summary>True if this order was a system-generated roll-forward walk order.</summary>
    public bool IsFuturesRoll { get; init; }

    /// <summary>
    /// Non-positional records get no generated Deconstruct; this one omits IsFuturesRoll, so
    /// tuple-style unpacking drops it.
    /// </summary>
    public void Deconstruct(out Order Order, out OrderStatus PreviousStatus)
    {
        Order          = this.Order;
        PreviousStatus = this.PreviousStatus;
    }
}
