/*
 * Declares the operations an order-execution backend exposes to the engine: reading pending
 * orders, converting between lots and order quantity, submitting target holdings or single orders,
 * managing stop-loss and take-profit levels, cancelling orders and checking same-day closes. Two
 * position-scoped lookups have default bodies that throw, so only implementations that override
 * them support per-position levels.
 */
using WELVORO.Core.Models;

namespace WELVORO.Engine.Execution;

public partial interface IOrderExecutionContext
{
    IReadOnlyList<Order> PendingOrders { get; }

    bool HasPendingOrders(Symbol symbol);

    decimal GetPipSize(Symbol symbol);

    decimal ConvertLotsToOrderQuantity(Symbol symbol, decimal lots);

    decimal ConvertOrderQuantityToLots(Symbol symbol, decimal quantity);

    decimal NormalizeTargetOrderQuantity(Symbol symbol, decimal requestedQuantity);

    IReadOnlyList<Order> SubmitTargetHoldings(
        Symbol symbol,
        decimal requestedSignedQuantity,
        DateTime submittedTime);

    bool SetStopLoss(Symbol symbol, decimal stopPrice, long? positionId = null);

    bool SetTakeProfit(Symbol symbol, decimal takeProfitPrice, long? positionId = null);

    /// <summary>
    /// A default interface body, so an implementer that does not override it inherits the
    /// NotSupportedException; it is reachable only through an IOrderExecutionContext reference.
    /// </summary>
    public decimal? GetStopLoss(Symbol symbol, long positionId)
    {
        throw new NotSupportedException(
            "Position-scoped stop-loss lookup is not supported by this execution context. " +
            "Use a live MetaTrader 5 execution context for hedge-position actions.");
    }

    public decimal? GetTakeProfit(Symbol symbol, long positionId)
    {
        throw new NotSupportedException(
            "Position-scoped take-profit lookup is not supported by this execution context. " +
            "Use a live MetaTrader 5 execution context for hedge-position actions.");
    }

    /// <summary>
    /// Unlike the position-scoped overload, this symbol-only lookup has no default body, so every
    /// implementer must provide it.
    /// </summary>
    decimal? GetStopLoss(Symbol symbol);

    decimal? GetTakeProfit(Symbol symbol);

    void ClearStopLoss(Symbol symbol);

    void ClearTakeProfit(Symbol symbol);

    bool WasClosedToday(Symbol symbol, long? positionId = null);

    bool WasHedgePositionClosedToday(long positionId);

    Order SubmitOrder(Order order);

    bool CancelOrder(long orderId, DateTime cancelTime);

    void CancelAllOrders(Symbol symbol, DateTime cancelTime);

    void SetEnforceTradingHours(Symbol symbol, bool enforce);
}
