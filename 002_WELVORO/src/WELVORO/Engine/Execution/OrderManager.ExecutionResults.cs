/*
 * Turns position fills into account cash and locked-margin changes. There are two paths: one for a
 * single net position per symbol and one for hedged positions tracked per id and direction. Each
 * path first builds an immutable result from the current state and then applies it in a separate
 * step. The result holds the cash, the margins and the converted commission. How margin is derived
 * depends on the symbol's margin recalculation mode. With no mode, the plain required margin is
 * used. RecalculateOnExposureChange re-margins the whole exposure. Any other mode margins only the
 * newly opened quantity range.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Computes the cash impact, next locked margin and converted commission of a native
    /// position transition, following the symbol's margin recalculation mode.
    /// </summary>
    private OrderExecutionResult BuildExecutionResult(
        Symbol symbol,
        NativePositionTransition transition,
        decimal previousQuantity,
        decimal marginPrice,
        DateTime timestamp,
        decimal? explicitCommission = null,
        decimal? currentLockedMargin = null)
    {
        // An explicit currentLockedMargin takes precedence over the tracked value. With neither,
        // the position starts with zero margin.
        var existingMargin = currentLockedMargin ?? _lockedMarginByPosition.GetValueOrDefault(symbol);
        var releasedMargin = 0m;
        decimal lockedMargin;

        // When no mode is found, the later branches fall back to the native transition's own
        // RequiredMargin instead of range-based margin.
        var hasMode = TryGetMarginRecalculationMode(symbol, out var mode);

        if (hasMode && mode == MarginRecalculationMode.RecalculateOnExposureChange)
        {
            // The whole remaining exposure is re-margined from scratch.
            releasedMargin = existingMargin;
            // A transition that ends flat locks nothing, so all previously held margin is
            // released.
            lockedMargin = transition.NewSignedQuantity == 0m
                ? 0m
                : CalculateMarginForQuantityRange(
                    symbol,
                    0m,
                    Math.Abs(transition.NewSignedQuantity),
                    marginPrice,
                    timestamp);
        }
        else
        {
            // ClosedQuantity is the authoritative close discriminator from native.
            if (transition.ClosedQuantity > 0m)
            {
                // A close larger than the prior holding, or a close with no prior holding, means
                // native and local state disagree. It fails here rather than releasing more margin
                // than is held.
                if (previousQuantity <= 0m || transition.ClosedQuantity > previousQuantity)
                {
                    throw new InvalidDataException(
                        "Native close quantity is not covered by the previously held quantity.");
                }

                // Partial closes release margin in proportion to the closed quantity. For example,
                // existing 300 with 1 of 3 closed releases 100. A full close releases the exact
                // amount, so no rounding remainder is left behind.
                releasedMargin = transition.ClosedQuantity == previousQuantity
                    ? existingMargin
                    : existingMargin * transition.ClosedQuantity / previousQuantity;
            }

            if (hasMode)
            {
                // For an increase, the new slice is priced above the quantity already held. For
                // example, holding 2 and opening 3 margins the range 2 to 5. Other transitions
                // price the opened quantity from zero.
                var baseQuantity = transition.TransitionKind == NativePositionTransitionKind.Increase
                    ? previousQuantity
                    : 0m;
                lockedMargin = transition.OpenedQuantity == 0m
                    ? 0m
                    : CalculateMarginForQuantityRange(
                        symbol,
                        baseQuantity,
                        baseQuantity + transition.OpenedQuantity,
                        marginPrice,
                        timestamp);
            }
            else
            {
                // Without a mode, the native required margin is converted in the same way as
                // profit.
                lockedMargin = ConvertProfitToAccount(symbol, transition.RequiredMargin, timestamp);
            }
        }

        var realizedPnl = ConvertProfitToAccount(symbol, transition.RealizedPnl, timestamp);
        // An explicit commission is used as given, with no conversion.
        var commission = explicitCommission ?? ConvertCommissionToAccount(symbol, transition.Commission, timestamp);
        var cashImpact = NativeEngine.CalculateConvertedCashImpact(releasedMargin, lockedMargin, realizedPnl, commission);
        // Next locked margin is existing minus released plus newly locked. For example, 300 − 100
        // + 50 gives 250.
        var nextLockedMargin = existingMargin - releasedMargin + lockedMargin;

        // This enforces the invariant that a flat position holds no margin. A release that did not
        // cancel out would leave stale margin locked.
        if (transition.NewSignedQuantity == 0m && nextLockedMargin != 0m)
        {
            throw new InvalidDataException(
                $"Flat position keeps locked margin: existing {existingMargin}, " +
                $"closed {transition.ClosedQuantity} of {previousQuantity}, " +
                $"next {nextLockedMargin}, locked {lockedMargin}, released {releasedMargin}.");
        }

        return new OrderExecutionResult(cashImpact, nextLockedMargin, commission);
    }

    /// <summary>
    /// Applies the cash impact and the next locked margin of an execution result.
    /// </summary>
    private void ApplyStateFromResult(Symbol symbol, OrderExecutionResult result)
    {
        // Cash is applied first. The margin map is then brought in line with the result.
        ApplyCashImpact(symbol, result.CashImpact);

        // Zero margin removes the entry, so a flat symbol leaves no key behind. Later lookups then
        // default to zero.
        if (result.NextLockedMargin == 0m)
        {
            _lockedMarginByPosition.Remove(symbol);
        }
        else
        {
            _lockedMarginByPosition[symbol] = result.NextLockedMargin;
        }

        // The sequence advances on every applied result, whether or not margin changed.
        _localOpenSequence++;
    }

    /// <summary>
    /// Returns the new cash balance rather than a delta. The current cash is passed in the
    /// released-margin position of the native cash formula.
    /// </summary>
    private decimal CalculateNextCash(
        Symbol symbol,
        decimal previousLockedMargin,
        decimal nextLockedMargin,
        decimal realizedPnl,
        decimal commission)
    {
        var cash = GetState(symbol).Cash;

        // When locked margin is unchanged, the margins cancel out, so no margin enters the
        // formula. Only P&L and commission move cash.
        if (previousLockedMargin == nextLockedMargin)
        {
            return NativeEngine.CalculateConvertedCashImpact(cash, 0m, realizedPnl, commission);
        }

        // The old margin is returned to cash and the new margin is taken out, in a single call.
        return NativeEngine.CalculateConvertedCashImpact(
            cash + previousLockedMargin,
            nextLockedMargin,
            realizedPnl,
            commission);
    }

    /// <summary>
    /// The position counts as already tracked here. In recalculation mode, no placeholder entry is
    /// added for it.
    /// </summary>
    private decimal ApplyHedgeOpen(
        HedgePosition position,
        decimal commission,
        DateTime timestamp,
        decimal? explicitCommission = null)
    {
        // The build and apply steps run back to back, so the result is computed against the state
        // it is applied to.
        var result = BuildHedgeOpenResult(position, commission, timestamp, explicitCommission, true);
        ApplyHedgeOpenResult(position, result);
        return result.ConvertedCommission;
    }

    private HedgeExecutionResult BuildHedgeOpenResult(
        HedgePosition position,
        decimal commission,
        DateTime timestamp,
        decimal? explicitCommission,
        bool alreadyTracked)
    {
        var symbol = position.Symbol;
        var directionMargins = GetDirectionMargins(symbol);
        // Margin for the whole symbol is computed from both directions before and after. The cash
        // change comes from the difference between the two.
        var currentLockedMargin = CalculateLockedMargin(symbol, directionMargins);
        var positionMargin = 0m;
        List<(long PositionId, decimal Margin)>? recalculatedMargins = null;
        decimal directionMargin;

        if (!TryGetMarginRecalculationMode(symbol, out var mode))
        {
            // Without a mode, the new position's margin comes from its quantity, entry price,
            // contract size and leverage. It is added on top of its direction's total.
            var requiredMargin = NativeEngine.CalculateRequiredMargin(
                position.Quantity,
                position.EntryPrice,
                GetContractSize(symbol),
                GetLeverage(symbol));
            positionMargin = ConvertProfitToAccount(symbol, requiredMargin, timestamp);
            directionMargin = directionMargins.ForDirection(position.IsLong) + positionMargin;
        }
        else if (mode == MarginRecalculationMode.RecalculateOnExposureChange)
        {
            // Every open position in the direction is re-margined at the entry price. No id is
            // singled out and no quantity is overridden.
            recalculatedMargins = RecalculateDirectionMargins(
                symbol,
                position.IsLong,
                position.EntryPrice,
                timestamp,
                null,
                0m);

            // A position not yet tracked is absent from the recalculation. Its margin is priced as
            // a slice above the other same-direction positions and appended.
            if (!alreadyTracked)
            {
                var trackedQuantity = GetOpenPositions(GetState(symbol))
                    .Where(p => p.IsLong == position.IsLong && p.Id != position.Id)
                    .Sum(p => p.Quantity);
                positionMargin = CalculateMarginForQuantityRange(
                    symbol,
                    trackedQuantity,
                    trackedQuantity + position.Quantity,
                    position.EntryPrice,
                    timestamp);

                // The position has no id in the recalculated set yet.
                recalculatedMargins.Add((long.MinValue, positionMargin));
            }

            // In recalculation mode, the direction's margin is the sum of all recalculated
            // entries, not an increment.
            directionMargin = recalculatedMargins.Sum(item => item.Margin);
        }
        else
        {
            // The position's own id is excluded, so its quantity is never counted twice. For
            // example, other longs of 4 and a new 2 give the range 4 to 6.
            var trackedQuantity = GetOpenPositions(GetState(symbol))
                .Where(p => p.IsLong == position.IsLong && p.Id != position.Id)
                .Sum(p => p.Quantity);
            positionMargin = CalculateMarginForQuantityRange(
                symbol,
                trackedQuantity,
                trackedQuantity + position.Quantity,
                position.EntryPrice,
                timestamp);
            directionMargin = directionMargins.ForDirection(position.IsLong) + positionMargin;
        }

        var nextDirectionMargins = directionMargins.WithDirection(position.IsLong, directionMargin);
        var nextLockedMargin = CalculateLockedMargin(symbol, nextDirectionMargins);
        var convertedCommission = explicitCommission ?? ConvertCommissionToAccount(symbol, commission, timestamp);

        // Opening realizes no P&L, so zero is passed both to the cash formula and as the result's
        // P&L.
        return new HedgeExecutionResult(
            CalculateNextCash(symbol, currentLockedMargin, nextLockedMargin, 0m, convertedCommission),
            convertedCommission,
            0m,
            positionMargin,
            recalculatedMargins,
            false);
    }

    private void ApplyHedgeOpenResult(HedgePosition position, HedgeExecutionResult result)
    {
        SetCash(GetState(position.Symbol), result.NextCash);

        // Without a recalculated set, only this position's margin is initialized and the rest of
        // the direction is left untouched.
        if (result.RecalculatedDirectionMargins == null)
        {
            InitializePositionMargin(position, result.NextPositionMargin);
            return;
        }

        // The placeholder entry is swapped for the real position id before the direction margins
        // are stored.
        var margins = result.RecalculatedDirectionMargins
            .Select(item => item.Item1 == long.MinValue ? (position.Id, item.Item2) : item)
            .ToList();
        ApplyDirectionMargins(position.Symbol, position.IsLong, margins);
    }

    private HedgeExecutionResult BuildHedgeIncreaseResult(
        HedgePosition position,
        decimal addedQuantity,
        decimal price,
        decimal commission,
        DateTime timestamp,
        decimal? explicitCommission)
    {
        // Only a strictly positive added quantity is accepted.
        if (addedQuantity <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(addedQuantity));
        }

        // An increase requires margin from an earlier open. Without it, the new margin would have
        // no base to add to.
        if (!_positionMargins.TryGetValue(position.Id, out var currentPositionMargin))
        {
            throw new InvalidDataException(
                $"No locked margin is tracked for hedge position {position.Id}.");
        }

        var symbol = position.Symbol;
        var directionMargins = GetDirectionMargins(symbol);
        var currentLockedMargin = CalculateLockedMargin(symbol, directionMargins);
        var nextPositionMargin = currentPositionMargin;
        List<(long PositionId, decimal Margin)>? recalculatedMargins = null;
        decimal directionMargin;

        if (!TryGetMarginRecalculationMode(symbol, out var mode))
        {
            var requiredMargin = NativeEngine.CalculateRequiredMargin(
                addedQuantity,
                price,
                GetContractSize(symbol),
                GetLeverage(symbol));
            var addedMargin = ConvertProfitToAccount(symbol, requiredMargin, timestamp);
            nextPositionMargin = currentPositionMargin + addedMargin;
            directionMargin = directionMargins.ForDirection(position.IsLong) + addedMargin;
        }
        else if (mode == MarginRecalculationMode.RecalculateOnExposureChange)
        {
            // The direction is recalculated with this position's quantity overridden by its grown
            // size, at the fill price.
            recalculatedMargins = RecalculateDirectionMargins(
                symbol,
                position.IsLong,
                price,
                timestamp,
                position.Id,
                position.Quantity + addedQuantity);
            // Single throws unless exactly one recalculated entry carries this position's id.
            nextPositionMargin = recalculatedMargins.Single(item => item.PositionId == position.Id).Margin;
            directionMargin = recalculatedMargins.Sum(item => item.Margin);
        }
        else
        {
            // Unlike the open path, this position is not excluded, because its current quantity is
            // already held. The added slice sits above the whole direction. For example, longs of
            // 5 plus 2 gives the range 5 to 7.
            var trackedQuantity = GetOpenPositions(GetState(symbol))
                .Where(p => p.IsLong == position.IsLong)
                .Sum(p => p.Quantity);
            var addedMargin = CalculateMarginForQuantityRange(
                symbol,
                trackedQuantity,
                trackedQuantity + addedQuantity,
                price,
                timestamp);
            // Position and direction margins both grow by the same added slice.
            nextPositionMargin = currentPositionMargin + addedMargin;
            directionMargin = directionMargins.ForDirection(position.IsLong) + addedMargin;
        }

        var nextDirectionMargins = directionMargins.WithDirection(position.IsLong, directionMargin);
        var nextLockedMargin = CalculateLockedMargin(symbol, nextDirectionMargins);
        var convertedCommission = explicitCommission ?? ConvertCommissionToAccount(symbol, commission, timestamp);

        return new HedgeExecutionResult(
            CalculateNextCash(symbol, currentLockedMargin, nextLockedMargin, 0m, convertedCommission),
            convertedCommission,
            0m,
            nextPositionMargin,
            recalculatedMargins,
            false);
    }

    private void ApplyHedgeIncreaseResult(HedgePosition position, HedgeExecutionResult result)
    {
        SetCash(GetState(position.Symbol), result.NextCash);

        // A recalculated set replaces every margin in the direction. Otherwise only this
        // position's margin is updated.
        if (result.RecalculatedDirectionMargins != null)
        {
            ApplyDirectionMargins(position.Symbol, position.IsLong, result.RecalculatedDirectionMargins);
        }
        else
        {
            UpdatePositionMargin(position, result.NextPositionMargin);
        }
    }

    /// <summary>
    /// Builds the native execution result for a hedge fill and applies it to state.
    /// </summary>
    private (decimal Commission, decimal RealizedPnl) ApplyNativeBusinessFillFormula(
        HedgePosition position,
        decimal signedFillQuantity,
        NativeHedgeCloseAccounting? nativeClose,
        decimal accumulatedSwap,
        DateTime timestamp,
        decimal? affectedDirectionLockedMargin = null,
        decimal? affectedPositionLockedMargin = null,
        decimal authoritativeSwapAdjustment = 0m,
        decimal? effectivePrice = null)
    {
        // The fill is priced at effectivePrice when one is given, otherwise at the position's
        // entry price. The native result is applied at once, and its converted commission and
        // realized P&L are returned to the caller.
        var execution = BuildNativeExecutionResult(
            position,
            signedFillQuantity,
            effectivePrice ?? position.EntryPrice,
            nativeClose,
            accumulatedSwap,
            timestamp,
            affectedDirectionLockedMargin,
            affectedPositionLockedMargin,
            authoritativeSwapAdjustment);

        ApplyExecutionEffect(position, execution);
        return (execution.ConvertedCommission, execution.ConvertedRealizedPnl);
    }
}
