using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Manages order execution and position-level protection for pending and single-position workflows.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Sets a pending stop-loss price for a symbol or active synthetic hedge.
    /// </summary>
    /// <param name="symbol">Symbol or hedge identifier.</param>
    /// <param name="stopPrice">Requested stop price. It is rounded to tick size before storage.</param>
    /// <param name="positionId">Active synthetic position identifier; required for SyntheticHedgeLedger symbols.</param>
    /// <returns><see langword="true"/> when the hedge or standard protection request succeeds.</returns>
    public bool SetStopLoss(Symbol symbol, decimal stopPrice, long? positionId = null)
    {
        if (GetAccountingMode(symbol) == PositionAccountingMode.SyntheticHedgeLedger)
        {
            // In hedge accounting, a missing position id throws, while an unknown or mismatched
            // hedge only returns false.
            if (!positionId.HasValue)
            {
                throw new InvalidOperationException(
                    $"Hedge pending protection requires active synthetic hedge id for {symbol}.");
            }

            var hedge = _positionManager.GetHedgePosition(positionId.Value);
            // Nothing is stored for a hedge that does not exist or belongs to another symbol.
            if (hedge is null || hedge.Symbol != symbol)
            {
                return false;
            }

            // Levels are stored tick-aligned, so later comparisons against them use rounded
            // prices.
            stopPrice = RoundToTickSize(symbol, stopPrice);
            // The side is copied from the hedge only when the entry is first created; later
            // updates keep it.
            if (!_pendingHedgeProtections.TryGetValue(positionId.Value, out var protection))
            {
                protection = new PositionProtection { Symbol = symbol, IsLong = hedge.IsLong };
                _pendingHedgeProtections[positionId.Value] = protection;
            }

            protection.StopLoss = stopPrice;
            protection.SetBarTime = _currentBarTime;
            ClearStandardClosedForToday(symbol);
            // Both levels are published so the event carries the full current state. The level is
            // already stored before this call, so a throw from the bar-time check leaves it in
            // place.
            PublishProtectionChanged(symbol, positionId.Value, protection.StopLoss, protection.TakeProfit);
            return true;
        }

        var position = _positionManager.GetPosition(symbol);
        // A flat netted position gets no pending protection and nothing is published.
        if (position.IsFlat)
        {
            return false;
        }

        stopPrice = RoundToTickSize(symbol, stopPrice);
        if (!_pendingStandardProtections.TryGetValue(symbol, out var standardProtection))
        {
            // The side is captured when the entry is first created; a later set on the same symbol
            // keeps it.
            standardProtection = new PositionProtection { Symbol = symbol, IsLong = position.IsLong };
            _pendingStandardProtections[symbol] = standardProtection;
        }

        standardProtection.StopLoss = stopPrice;
        standardProtection.SetBarTime = _currentBarTime;
        ClearStandardClosedForToday(symbol);
        PublishProtectionChanged(symbol, null, standardProtection.StopLoss, standardProtection.TakeProfit);
        return true;
    }

    /// <summary>
    /// Sets a pending take-profit price for a symbol or active synthetic hedge.
    /// </summary>
    /// <param name="symbol">Symbol or hedge identifier.</param>
    /// <param name="takeProfitPrice">Requested take-profit price. It is rounded to tick size before storage.</param>
    /// <param name="positionId">Active synthetic position identifier; required for SyntheticHedgeLedger symbols.</param>
    /// <returns><see langword="true"/> when the hedge or standard protection request succeeds.</returns>
    public bool SetTakeProfit(Symbol symbol, decimal takeProfitPrice, long? positionId = null)
    {
        if (GetAccountingMode(symbol) == PositionAccountingMode.SyntheticHedgeLedger)
        {
            if (!positionId.HasValue)
            {
                throw new InvalidOperationException(
                    $"Hedge pending protection requires active synthetic hedge id for {symbol}.");
            }

            var hedge = _positionManager.GetHedgePosition(positionId.Value);
            if (hedge is null || hedge.Symbol != symbol)
            {
                return false;
            }

            takeProfitPrice = RoundToTickSize(symbol, takeProfitPrice);
            if (!_pendingHedgeProtections.TryGetValue(positionId.Value, out var protection))
            {
                protection = new PositionProtection { Symbol = symbol, IsLong = hedge.IsLong };
                _pendingHedgeProtections[positionId.Value] = protection;
            }

            protection.TakeProfit = takeProfitPrice;
            protection.SetBarTime = _currentBarTime;
            ClearStandardClosedForToday(symbol);
            PublishProtectionChanged(symbol, positionId.Value, protection.StopLoss, protection.TakeProfit);
            return true;
        }

        var position = _positionManager.GetPosition(symbol);
        if (position.IsFlat)
        {
            return false;
        }

        takeProfitPrice = RoundToTickSize(symbol, takeProfitPrice);
        if (!_pendingStandardProtections.TryGetValue(symbol, out var standardProtection))
        {
            standardProtection = new PositionProtection { Symbol = symbol, IsLong = position.IsLong };
            _pendingStandardProtections[symbol] = standardProtection;
        }

        standardProtection.TakeProfit = takeProfitPrice;
        standardProtection.SetBarTime = _currentBarTime;
        ClearStandardClosedForToday(symbol);
        PublishProtectionChanged(symbol, null, standardProtection.StopLoss, standardProtection.TakeProfit);
        return true;
    }

    private decimal RoundToTickSize(Symbol symbol, decimal price) => RoundPriceToTick(symbol, price);

    /// <summary>
    /// A default request means nothing was specified, and ApplyResolvedProtection then keeps any
    /// existing pending levels. Disabled gives a specified request with no levels, which removes
    /// them instead.
    /// </summary>
    private ProtectionRequest ResolveEntryProtection(Order order, decimal referencePrice, bool applyProtection)
    {
        if (!applyProtection || order.EntryProtection is null)
        {
            return default;
        }

        var protection = order.EntryProtection;
        if (protection.Mode == EntryProtectionMode.Disabled)
        {
            return new ProtectionRequest(true, null, null);
        }

        decimal? stopLoss;
        decimal? takeProfit;

        if (protection.Mode == EntryProtectionMode.Price)
        {
            stopLoss = protection.StopLoss;
            takeProfit = protection.TakeProfit;
        }
        else if (protection.Mode == EntryProtectionMode.Offset)
        {
            // Offsets are distances from the reference price, signed by side. Example: a buy at
            // 100 with stop 2 and target 5 gives 98 and 105; a sell gives 102 and 95.
            stopLoss = protection.StopLoss.HasValue
                ? (order.IsBuy ? referencePrice - protection.StopLoss.Value : referencePrice + protection.StopLoss.Value)
                : null;
            takeProfit = protection.TakeProfit.HasValue
                ? (order.IsBuy ? referencePrice + protection.TakeProfit.Value : referencePrice - protection.TakeProfit.Value)
                : null;
        }
        else
        {
            // An unknown mode throws instead of resolving to no protection.
            throw new InvalidDataException(
                $"[OrderManager][ERROR] BUG: Unsupported entry protection mode {protection.Mode} for order {order.Id}.");
        }

        // Only positive levels are rounded; zero or negative ones are left as they are so the
        // check below rejects them.
        if (stopLoss > decimal.Zero)
        {
            stopLoss = RoundProtectionPrice(order.Symbol, stopLoss.Value);
        }
        if (takeProfit > decimal.Zero)
        {
            takeProfit = RoundProtectionPrice(order.Symbol, takeProfit.Value);
        }

        var stopLossValid = !stopLoss.HasValue
            || (order.IsBuy ? stopLoss.Value < referencePrice : stopLoss.Value > referencePrice);
        var takeProfitValid = !takeProfit.HasValue
            || (order.IsBuy ? takeProfit.Value > referencePrice : takeProfit.Value < referencePrice);

        // Lifted comparisons with a null operand are false, so an absent level passes here. A zero
        // or negative level throws. So does a level that rounding moved onto or past the reference
        // price.
        if (!stopLossValid || !takeProfitValid || stopLoss <= decimal.Zero || takeProfit <= decimal.Zero)
        {
            throw new InvalidDataException(FormattableString.Invariant(
                $"[OrderManager][ERROR] BUG: Entry-reference protection for order {order.Id} ({order.Direction}) at {referencePrice} is invalid."));
        }

        return new ProtectionRequest(true, stopLoss, takeProfit);
    }

    /// <summary>
    /// This replaces the whole pending entry instead of merging into it, and it publishes no change
    /// event.
    /// </summary>
    private void ApplyResolvedProtection(
        Symbol symbol,
        bool isLong,
        DateTime barTime,
        ProtectionRequest protection,
        long? positionId = null)
    {
        if (!protection.IsSpecified)
        {
            return;
        }

        var hasLevel = protection.StopLoss.HasValue || protection.TakeProfit.HasValue;
        // The position id alone selects the hedge entry; the symbol is not checked against the
        // hedge here.
        if (positionId.HasValue)
        {
            if (hasLevel)
            {
                _pendingHedgeProtections[positionId.Value] = new PositionProtection
                {
                    Symbol = symbol,
                    StopLoss = protection.StopLoss,
                    TakeProfit = protection.TakeProfit,
                    IsLong = isLong,
                    SetBarTime = barTime
                };
            }
            else
            {
                _pendingHedgeProtections.Remove(positionId.Value);
            }
        }
        else
        {
            // A specified request with no levels removes the pending entry.
            if (hasLevel)
            {
                _pendingStandardProtections[symbol] = new PositionProtection
                {
                    Symbol = symbol,
                    StopLoss = protection.StopLoss,
                    TakeProfit = protection.TakeProfit,
                    IsLong = isLong,
                    SetBarTime = barTime
                };
            }
            else
            {
                _pendingStandardProtections.Remove(symbol);
            }
        }

        ClearStandardClosedForToday(symbol);
    }

    /// <summary>
    /// Gets the pending stop-loss for a symbol mode, if it has one.
    /// </summary>
    /// <param name="symbol">Symbol to query.</param>
    /// <returns>Pending stop-loss price, or <see langword="null"/> when none exists.</returns>
    public decimal? GetStopLoss(Symbol symbol) =>
        _pendingStandardProtections.TryGetValue(symbol, out var protection) ? protection.StopLoss : null;
    /// <summary>
    /// Gets the pending take-profit for a symbol mode, if it has one.
    /// </summary>
    /// <param name="symbol">Symbol to query.</param>
    /// <returns>Pending take-profit price, or <see langword="null"/> when none exists.</returns>
    public decimal? GetTakeProfit(Symbol symbol) =>
        _pendingStandardProtections.TryGetValue(symbol, out var protection) ? protection.TakeProfit : null;
    /// <summary>
    /// Gets the pending stop-loss for a hedge position, if it has one.
    /// </summary>
    /// <param name="symbol">Symbol filter.</param>
    /// <param name="positionId">Hedge position identifier to query.</param>
    /// <returns>Pending stop-loss price, or <see langword="null"/> when none exists.</returns>
    public decimal? GetStopLoss(Symbol symbol, long positionId) =>
        _pendingHedgeProtections.TryGetValue(positionId, out var protection) && protection.Symbol == symbol
            ? protection.StopLoss : null;
    /// <summary>
    /// Gets the pending take-profit for a hedge position, if it has one.
    /// </summary>
    /// <param name="symbol">Symbol filter.</param>
    /// <param name="positionId">Hedge position identifier to query.</param>
    /// <returns>Pending take-profit price, or <see langword="null"/> when none exists.</returns>
    public decimal? GetTakeProfit(Symbol symbol, long positionId) =>
        _pendingHedgeProtections.TryGetValue(positionId, out var protection) && protection.Symbol == symbol
            ? protection.TakeProfit : null;
    /// <summary>
    /// Clears a pending stop-loss for a symbol.
    /// </summary>
    /// <param name="symbol">Symbol to update.</param>
    public void ClearStopLoss(Symbol symbol)
    {
        // Without a pending entry, nothing is cleared and no event is published.
        if (!_pendingStandardProtections.TryGetValue(symbol, out var protection)) return;
        protection.StopLoss = null;
        // The entry is dropped once both levels are null. The event still reports the remaining
        // take-profit, which is null in that case.
        if (protection.TakeProfit is null) _pendingStandardProtections.Remove(symbol);

        ClearStandardClosedForToday(symbol);
        PublishProtectionChanged(symbol, null, protection.StopLoss, protection.TakeProfit, stopLossCleared: true);
    }
    /// <summary>
    /// Clears a pending take-profit for a symbol.
    /// </summary>
    /// <param name="symbol">Symbol to update.</param>
    public void ClearTakeProfit(Symbol symbol)
    {
        if (!_pendingStandardProtections.TryGetValue(symbol, out var protection)) return;
        protection.TakeProfit = null;
        // The entry is dropped once both levels are null. The event still reports the remaining
        // stop-loss.
        if (protection.StopLoss is null) _pendingStandardProtections.Remove(symbol);

        ClearStandardClosedForToday(symbol);
        PublishProtectionChanged(symbol, null, protection.StopLoss, protection.TakeProfit, takeProfitCleared: true);
    }
    /// <summary>
    /// Clears all pending protection for a symbol.
    /// </summary>
    /// <param name="symbol">Symbol to update.</param>
    public void ClearProtection(Symbol symbol)
    {
        // Without a pending entry, the closed-today mark is left alone and no event is published.
        if (_pendingStandardProtections.Remove(symbol))
        {
            ClearStandardClosedForToday(symbol);
            PublishProtectionChanged(symbol, null, null, null, stopLossCleared: true, takeProfitCleared: true);
        }
    }
    /// <summary>
    /// Clears pending protection for one synthetic hedge.
    /// </summary>
    /// <param name="symbol">Symbol filter.</param>
    /// <param name="hedgePositionId">Hedge position identifier to clear.</param>
    /// <returns><see langword="true"/> when the hedge exists and belongs to <paramref name="symbol"/>.</returns>
    public bool ClearProtection(Symbol symbol, long hedgePositionId)
    {
        var hedge = _positionManager.GetHedgePosition(hedgePositionId);
        // A missing hedge gives a null symbol here, so it returns false.
        if (hedge?.Symbol != symbol) return false;
        if (_pendingHedgeProtections.Remove(hedgePositionId))
        {
            ClearStandardClosedForToday(symbol);
            PublishProtectionChanged(symbol, hedgePositionId, null, null, stopLossCleared: true, takeProfitCleared: true);
        }

        // True means the hedge matches the symbol, even when no pending protection was removed.
        return true;
    }

    private void PublishProtectionChanged(
        Symbol symbol,
        long? positionId,
        decimal? stopLoss,
        decimal? takeProfit,
        bool stopLossCleared = false,
        bool takeProfitCleared = false)
    {
        // Events are stamped with the current bar time, so it must be set and UTC before any
        // protection change is published.
        if (_currentBarTime == default || _currentBarTime.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException(
                $"[OrderManager][ERROR] BUG: current bar time not set (or not UTC) before publishing protection event for {symbol}.");
        }

        _eventBus.Publish(new PositionProtectionChangedEvent(
            symbol,
            positionId,
            stopLoss,
            takeProfit,
            _currentBarTime,
            stopLossCleared,
            takeProfitCleared));
    }

    /// <summary>
    /// Determines whether a position closed earlier during the current engine day.
    /// </summary>
    /// <param name="positionId">Synthetic position identifier for SyntheticHedgeLedger accounting; omit for StandardNetting symbol-level check.</param>
    public bool WasClosedToday(Symbol symbol, long? positionId = null)
    {
        // A hedge-mode symbol without a position id falls back to the symbol-level record.
        if (GetAccountingMode(symbol) == PositionAccountingMode.SyntheticHedgeLedger && positionId.HasValue)
        {
            // Closures are keyed by the calendar date of the current bar time.
            return _closedPositionDates.Contains((positionId.Value, _currentBarTime.Date));
        }
        return _standardClosedDates.Contains((symbol, _currentBarTime.Date));
    }
}
