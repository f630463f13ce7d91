using WELVORO.Core.Models;

namespace WELVORO.Core.Events;

/// <summary>
/// Proposes a locally tracked stop, limit, or stop-limit order.
/// </summary>
public sealed record LocalWelvoroOrderEvent(
    long LocalOrderId,
    Symbol Symbol,
    LocalWelvoroOrderType OrderType,
    LocalWelvoroOrderStatus Status,
    decimal TriggerPrice,
    decimal QuantityLots,
    DateTime EventTimeUtc,
    long? TargetPositionId = null,
    string? Reason = null)
    : EngineEvent(EventTimeUtc);
