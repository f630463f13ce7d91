/*
 * Removes a hedge position from local state once the broker reports it exhausted, closing it at
 * its own entry price. The method checks the id, the symbol's hedging mode and a UTC timestamp. It
 * then requires that the local open hedge trade matches the position field by field and sits at
 * its indexed slot in the open-trade list. Only then does it cancel pending orders aimed at the
 * position, book the close, and clear the hedge from the hedge, open-trade, position and
 * protection stores before refreshing the symbol's exposure.
 */
using System.Linq;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Removes local hedge state after broker-confirmed hedge exhaustion.
    /// </summary>
    public Trade? DiscardHedgePositionStateFromBrokerSnapshot(long hedgePositionId, DateTime timestamp)
    {
        if (hedgePositionId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(hedgePositionId));
        }

        HedgePosition? hedgePosition = _positionManager.GetHedgePosition(hedgePositionId);
        if (hedgePosition is null)
        {
            // An unknown id returns null rather than throwing, so discarding an already-removed
            // hedge does nothing.
            return null;
        }

        if (GetAccountingMode(hedgePosition.Symbol) != PositionAccountingMode.Hedging)
        {
            throw new InvalidOperationException(
                $"Broker-confirmed hedge exhaustion requires hedging accounting, but {hedgePosition.Symbol} is not configured for hedging.");
        }

        // A default timestamp falls back to the current UTC time; any other value must have Utc
        // kind, so a Local or Unspecified time throws.
        DateTime resolvedTimestamp = timestamp == default
            ? DateTime.UtcNow
            : timestamp;
        if (resolvedTimestamp.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException(
                "Broker hedge close timestamp must be explicit UTC.");
        }

        if (!_hedgeStateLookup.TryGetValue(hedgePositionId, out Trade? exhaustedHedgeState)
            || !exhaustedHedgeState.IsOpen
            || exhaustedHedgeState.Symbol != hedgePosition.Symbol
            || exhaustedHedgeState.Direction != hedgePosition.Direction
            || exhaustedHedgeState.Quantity != hedgePosition.Quantity
            || exhaustedHedgeState.EntryPrice != hedgePosition.EntryPrice)
        {
            throw new InvalidDataException(
                $"Hedge exhaustion for {hedgePosition.Symbol} does not match local hedge position #{hedgePositionId}.");
        }

        // The index must be in range and its slot must hold this very object, so a stale index
        // cannot remove some other trade.
        if (!_openTradeIndexLookup.TryGetValue(exhaustedHedgeState.Id, out int hedgeTradeIndex)
            || hedgeTradeIndex < 0
            || hedgeTradeIndex >= _openTradeList.Count
            || !ReferenceEquals(_openTradeList[hedgeTradeIndex], exhaustedHedgeState))
        {
            throw new InvalidDataException(
                $"Hedge exhaustion for {hedgePosition.Symbol} does not match local hedge position #{hedgePositionId}.");
        }

        // Copies the pending orders first so the loop walks a fixed set while cancellations run.
        WELVORO.Core.Models.Order[] pendingOrders = PendingOrders.ToArray();
        for (int index = 0; index < pendingOrders.Length; index++)
        {
            WELVORO.Core.Models.Order pendingOrder = pendingOrders[index];
            if (pendingOrder.TargetPositionId is long targetPositionId
                && targetPositionId == hedgePositionId)
            {
                CancelPendingOrderFromBroker(pendingOrder.Id, resolvedTimestamp);
            }
        }

        // The entry price is passed as both open and close price, so price movement contributes
        // nothing to the booked result.
        NativeHedgeCloseAccounting accounting = NativeEngine.CloseHedgePosition(
            hedgePosition.EntryPrice,
            hedgePosition.EntryPrice,
            hedgePosition.Quantity,
            GetContractSize(hedgePosition.Symbol),
            GetLeverage(hedgePosition.Symbol),
            decimal.Zero,
            hedgePosition.IsLong);
        ApplyHedgeCloseAccounting(
            hedgePosition,
            hedgePosition.Quantity,
            accounting,
            decimal.Zero,
            resolvedTimestamp,
            decimal.Zero,
            decimal.Zero,
            decimal.Zero,
            slippageCost: null);

        // Local state is cleared only after the close is accounted for.
        _hedgeStateLookup.Remove(hedgePositionId);
        RemoveOpenTrade(exhaustedHedgeState);
        _positionManager.CloseHedgePosition(hedgePositionId);

        _protectionByPositionLookup.Remove(hedgePositionId);
        RefreshSymbolExposure(hedgePosition.Symbol);
        return exhaustedHedgeState;
    }
}
