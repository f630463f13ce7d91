/*
 * Carries a requested limit or stop price change for a pending broker order.
 */
using WELVORO.Core.Models;

namespace WELVORO.Core.Events;

public sealed record PendingOrderAmendRequestedEvent(
    Symbol Symbol,
    long BrokerOrderId,
    decimal? LimitPrice,
    decimal? StopPrice,
    DateTime RequestedAtUtc) : EngineEvent(RequestedAtUtc)
{
    /// <summary>
    /// Null unless set in an object initializer.
    /// </summary>
    public bool? UsesLocalOrderId { get; init; }
}
