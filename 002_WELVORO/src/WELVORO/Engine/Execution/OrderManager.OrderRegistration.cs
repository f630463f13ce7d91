/*
 * Keeps several order collections in step as orders are registered, removed or swapped for a new
 * instance: a flat list, an id map, per-symbol lists, and a separate indexed global list. Each
 * change to the per-symbol lists calls InvalidateSymbolOrderState, which bumps version counters
 * and clears the one-entry cache that GetSymbolOrderState fills for the last symbol it computed.
 * The public queries read that cached state, then scan a symbol's pending orders and position
 * protections against a bar's high and low. Registration also records which protection-only trade
 * a live market close order would fully close.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// The index is read from Count before Add, so with three orders already present the new order
    /// maps to index 3.
    /// </summary>
    private void BindOrder(Order order)
    {
        _ordersIndex[order.Id] = _globalOrders.Count;
        _globalOrders.Add(order);
    }

    /// <summary>
    /// Replaces the order in its existing slot of _globalOrders; if the replacement has a different
    /// id, the slot is re-keyed under the new id and the old key dropped. Unknown ids are ignored.
    /// </summary>
    private void RebindOrder(long id, Order order)
    {
        if (_ordersIndex.TryGetValue(id, out var index))
        {
            _globalOrders[index] = order;
            if (order.Id != id)
            {
                _ordersIndex[order.Id] = index;
                _ordersIndex.Remove(id);
            }
        }
    }

    /// <summary>
    /// Yields the id of the open trade this order would fully close, only for live market close
    /// orders whose trade is in _protectionOnlyTrades; every other case returns null.
    /// </summary>
    private long? ResolveRegistrationTargetTradeId(Order order)
    {
        if (isBackTest)
            return null;

        if (_protectionOnlyTrades.Count == 0)
            return null;

        if (order.Type != OrderType.Market)
            return null;

        if (order.Intent != OrderIntent.ClosePosition)
            return null;

        var lot = GetLotSizes(order.Symbol);
        // Orders above the maximum lot or not lot-valid are not tied to any trade.
        if (order.Quantity > lot.Maximum || !IsValidLotQuantity(lot, order.Quantity))
            return null;

        Trade? openTrade;
        // Hedge closes find their trade by the resolved hedge position id; other orders use the
        // symbol's netted position and its open trade.
        if (IsHedgeCloseOrder(order))
        {
            if (!TryResolveHedgePosition(order, out var hedgePosition, out _))
                return null;

            if (!_openTradesById.TryGetValue(hedgePosition.Id, out openTrade))
                return null;
        }
        else
        {
            var position = _positionManager.GetPosition(order.Symbol);
            if (order.TargetPositionId.HasValue)
                return null;

            // The order must be on the opposite side and its remaining quantity must equal the
            // whole position size: long 10 needs a sell with 10 remaining, so a sell of 5 returns
            // null.
            if (position.IsFlat || position.IsLong == order.IsBuy || Math.Abs(position.Quantity) != order.RemainingQuantity)
                return null;

            if (!_openTrades.TryGetValue(order.Symbol, out openTrade))
                return null;
        }

        return _protectionOnlyTrades.Contains(openTrade.Id)
            ? openTrade.Id
            : null;
    }

    private void RegisterOrder(Order order)
    {
        // The trade link is resolved before the order is added to any collection; TryAdd keeps an
        // existing link for the same order id.
        var registeredTargetTradeId = ResolveRegistrationTargetTradeId(order);
        if (registeredTargetTradeId.HasValue)
            _closeTradeIdsByOrderId.TryAdd(order.Id, registeredTargetTradeId.Value);

        _orders.Add(order);
        _ordersById[order.Id] = order;

        if (!_ordersBySymbol.TryGetValue(order.Symbol, out var symbolOrders))
        {
            // Per-symbol lists are created on the first order for that symbol.
            symbolOrders = [];
            _ordersBySymbol[order.Symbol] = symbolOrders;
        }

        symbolOrders.Add(order);
        InvalidateSymbolOrderState(order.Symbol);
    }

    /// <summary>
    /// Callers pass preserveCloseTradeId to keep the order's trade link after removal. The result
    /// reports only whether the id was in _ordersById; the list removals are attempted either way.
    /// </summary>
    private bool DeregisterOrder(Order order, bool preserveCloseTradeId = false)
    {
        if (!preserveCloseTradeId)
            _closeTradeIdsByOrderId.Remove(order.Id);

        var removed = _ordersById.Remove(order.Id);
        _fillAdvantaged.Remove(order.Id);
        _orders.Remove(order);

        if (_ordersBySymbol.TryGetValue(order.Symbol, out var symbolOrders))
        {
            symbolOrders.Remove(order);

            // Empty lists are dropped so _ordersBySymbol holds only symbols with orders.
            if (symbolOrders.Count == 0)
                _ordersBySymbol.Remove(order.Symbol);
        }

        InvalidateSymbolOrderState(order.Symbol);
        return removed;
    }

    /// <summary>
    /// Id and symbol must match so the id map key and the per-symbol list stay correct; lists are
    /// searched by reference, so an equal but distinct instance throws.
    /// </summary>
    private void ReplaceOrderReference(Order expectedOrder, Order replacement)
    {
        if (expectedOrder.Id != replacement.Id || expectedOrder.Symbol != replacement.Symbol)
            throw new InvalidOperationException("Replacement order must keep the same id and symbol.");

        if (!_ordersById.ContainsKey(expectedOrder.Id))
            throw new InvalidDataException($"Order {expectedOrder.Id} is not registered while replacing order instance.");

        // The id map is updated before the list checks, so a later throw leaves it already
        // pointing at the replacement.
        _ordersById[replacement.Id] = replacement;

        var index = _orders.FindIndex(o => ReferenceEquals(o, expectedOrder));
        if (index < 0)
            throw new InvalidDataException($"Order {expectedOrder.Id} reference mismatch while replacing order instance.");

        _orders[index] = replacement;

        if (!_ordersBySymbol.TryGetValue(expectedOrder.Symbol, out var symbolOrders))
            throw new InvalidDataException($"Order symbol list is missing for {expectedOrder.Symbol}.");

        var symbolIndex = symbolOrders.FindIndex(o => ReferenceEquals(o, expectedOrder));
        if (symbolIndex < 0)
            throw new InvalidDataException($"Order {expectedOrder.Id} reference mismatch in its symbol order list.");

        symbolOrders[symbolIndex] = replacement;
        InvalidateSymbolOrderState(expectedOrder.Symbol);
    }

    /// <summary>
    /// Both counters rise on every call, but the cached entry is cleared only for a null symbol, an
    /// empty cache, or the cached symbol itself; a change to another symbol leaves it valid.
    /// </summary>
    private void InvalidateSymbolOrderState(Symbol? symbol = null)
    {
        _symbolOrderStateVersion++;
        _symbolOrderStateLookupVersion++;
        if (symbol is null
            || _symbolOrderStateLookupSymbol is null
            || ReferenceEquals(symbol, _symbolOrderStateLookupSymbol)
            || symbol.Equals(_symbolOrderStateLookupSymbol))
            _symbolOrderStateLookupValid = false;
    }

    private SymbolOrderState GetSymbolOrderState(Symbol symbol)
    {
        // A reference match is tried first and Equals second, so a different instance of the same
        // symbol still hits the cache.
        if (_symbolOrderStateLookupValid && ReferenceEquals(symbol, _symbolOrderStateLookupSymbol))
        {
            return new SymbolOrderState(
                _symbolOrderStateLookupHasPendingOrders,
                _symbolOrderStateLookupHasPendingNonMarketOrders,
                _symbolOrderStateLookupHasOpenTrades,
                _symbolOrderStateLookupRequiresIntrabarOhlc);
        }

        if (_symbolOrderStateLookupValid && _symbolOrderStateLookupSymbol is not null && symbol.Equals(_symbolOrderStateLookupSymbol))
        {
            return new SymbolOrderState(
                _symbolOrderStateLookupHasPendingOrders,
                _symbolOrderStateLookupHasPendingNonMarketOrders,
                _symbolOrderStateLookupHasOpenTrades,
                _symbolOrderStateLookupRequiresIntrabarOhlc);
        }

        var pendingOrders = _ordersBySymbol.TryGetValue(symbol, out var symbolOrders) ? symbolOrders : null;
        var hasPendingOrders = pendingOrders is { Count: > 0 };
        var hasPendingNonMarketOrders = false;
        // In a backtest the non-market and open-trade flags are always false.
        if (pendingOrders is not null && !isBackTest && hasPendingOrders)
        foreach (var order in pendingOrders)
            if (order.Type != OrderType.Market)
            {
                hasPendingNonMarketOrders = true;
                break;
            }
        var hasOpenTrades = !isBackTest && HasOpenTrade(symbol);
        var requiresIntrabarOhlc = RequiresIntrabarOhlc(symbol);

        _symbolOrderStateLookupValid = true;
        _symbolOrderStateLookupSymbol = symbol;
        _symbolOrderStateLookupHasPendingOrders = hasPendingOrders;
        _symbolOrderStateLookupHasPendingNonMarketOrders = hasPendingNonMarketOrders;
        _symbolOrderStateLookupHasOpenTrades = hasOpenTrades;
        _symbolOrderStateLookupRequiresIntrabarOhlc = requiresIntrabarOhlc;
        return new SymbolOrderState(
            hasPendingOrders,
            hasPendingNonMarketOrders,
            hasOpenTrades,
            requiresIntrabarOhlc);

    }

    /// <summary>
    /// Returns a copy so callers can iterate while orders are registered or removed.
    /// </summary>
    private Order[] GetPendingOrdersSnapshot(Symbol symbol)
    {
        return _ordersBySymbol.TryGetValue(symbol, out var pendingOrders) && pendingOrders.Count is not 0
            ? [.. pendingOrders]
            : [];
    }

    public bool HasPendingOrders(Symbol symbol)
    {
        return GetSymbolOrderState(symbol).HasPendingOrders;
    }

    /// <summary>
    /// Whether a historical minute window must be loaded before bar-open can size or queue pending work.
    /// </summary>
    public bool RequiresHistoricalQuoteWindow(Symbol symbol, Bar? tradeBar, bool allActiveMinutes)
    {
        var orderState = GetSymbolOrderState(symbol);
        // With neither pending orders nor open trades, no window is needed.
        if (!orderState.HasPendingOrders && !orderState.HasOpenTrades)
            return false;

        // allActiveMinutes forces true as soon as the symbol has any pending order or open trade.
        if (allActiveMinutes)
            return true;

        if (_ordersBySymbol.TryGetValue(symbol, out var pendingOrders))
        {
            foreach (var order in pendingOrders)
            {
                // A market order needs the window whatever the bar.
                if (order.Type is OrderType.Market)
                    return true;

                if (tradeBar is null)
                    continue;

                // A buy stop triggers when the high reaches it and a sell stop when the low
                // reaches it: a buy stop at 105 with a bar high of 106 returns true.
                if (order.IsBuy
                    ? order.StopPrice is { } buyStopPrice && tradeBar.High >= buyStopPrice
                    : order.StopPrice is { } sellStopPrice && tradeBar.Low <= sellStopPrice)
                    return true;

                // A buy limit is touched when the low is at or below it, a sell limit when the
                // high is at or above it.
                if (order.LimitPrice is { } limitPrice &&
                    (order.IsBuy
                        ? tradeBar.Low <= limitPrice
                        : tradeBar.High >= limitPrice))
                    return true;
            }
        }

        if (tradeBar is null)
            return false;

        // Protections are checked against the bar: for a long, the stop loss hits when the low is
        // at or below it and the take profit when the high is at or above it, mirrored for shorts;
        // a long stop at 95 with a bar low of 94 returns true.
        if (!_positionProtections.TryGetValue(symbol, out var protection))
            return false;

        if (protection.StopLoss is { } stopLoss &&
            (protection.IsLong
                ? tradeBar.Low <= stopLoss
                : tradeBar.High >= stopLoss))
            return true;

        return protection.TakeProfit is { } takeProfit &&
            (protection.IsLong
                ? tradeBar.High >= takeProfit
                : tradeBar.Low <= takeProfit);
    }

    /// <summary>
    /// Whether pending non-market queue work needs the minute close that the bar-open path otherwise skips.
    /// </summary>
    public bool HasPendingNonMarketOrders(Symbol symbol)
    {
        // Comes from the cached state, which sets this flag only outside a backtest.
        return GetSymbolOrderState(symbol).HasPendingNonMarketOrders;
    }
}
