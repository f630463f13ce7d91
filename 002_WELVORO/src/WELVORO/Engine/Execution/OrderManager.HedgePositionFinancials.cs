/*
 * Works out and applies the account effects of closing all or part of a hedge position: margin
 * released, realized profit and commission in account currency. PrepareHedgePositionFinancials
 * builds a HedgeCloseFinancials value, and ApplyHedgePositionFinancials later writes its cash and
 * margin results, so prepare must run first, against the margin state that apply will replace.
 * Under RecalculateOnExposureChange the margins of every open same-direction position are repriced
 * in cumulative order through the margin schedule; otherwise only the closing position's margin
 * shrinks pro rata. The file also lists account snapshots and validates and stores per-symbol
 * execution costs.
 */
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;

#pragma warning disable CA2254

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Returns the cash update and margin outcome for closing closeQuantity of position. Profit and
    /// commission adjustments, when given, replace the converted values. The swap adjustment feeds
    /// the account update but not the returned profit figure.
    /// </summary>
    private HedgeCloseFinancials PrepareHedgePositionFinancials(
        HedgePosition position,
        decimal closeQuantity,
        decimal marginPrice,
        NativeHedgeCloseAccounting closeAccounting,
        decimal commission,
        DateTime timestamp,
        decimal? profitAdjustment = null,
        decimal? commissionAdjustment = null,
        decimal authoritativeSwapAdjustment = 0m)
    {
        // The position's current margin must already be held in cqn; there is no fallback
        // estimate.
        if (!cqn.TryGetValue(position.Id, out var oldMargin))
        {
            throw new InvalidDataException(
                $"OrderManager is missing margin state for pre-snapshot or restored HedgePosition {position.Id}; " +
                "the local estimate path has been removed; this position must be absorbed through the fail-closed pre-snapshot path");
        }

        // Allowed range is (0, position.Quantity], where the upper bound means a full close. This
        // also keeps the pro-rata division below from dividing by zero.
        if (closeQuantity <= decimal.Zero || closeQuantity > position.Quantity)
        {
            throw new ArgumentOutOfRangeException(nameof(closeQuantity));
        }

        // The symbol margin is captured before the replacement aggregate is built, so the account
        // update sees the before and after values.
        var aggregate = GetMarginAggregate(position.Symbol);
        var currentMargin = CalculateSymbolMarginAccountCurrency(position.Symbol, aggregate);
        // This stays zero in recalculation mode, where apply uses the recalculated list instead.
        decimal ownedMarginAfterClose = default;
        decimal directionReplacementMargin;
        decimal securityProfitAccountCurrency;
        decimal commissionAccountCurrency;
        List<(long PositionId, decimal MarginAccountCurrency)>? recalculatedDirectionMargins = null;
        if (TryGetMarginRecalculationMode(position.Symbol, out var mode) &&
            mode == MarginRecalculationMode.RecalculateOnExposureChange)
        {
            // The closing position is priced at its remaining quantity. A full close leaves it at
            // zero, so it is skipped and gets no entry.
            recalculatedDirectionMargins = CalculateDirectionMarginsAfterClose(
                position.Symbol,
                position.IsLong,
                marginPrice,
                timestamp,
                position.Id,
                position.Quantity - closeQuantity);
            directionReplacementMargin = recalculatedDirectionMargins.Sum(marginItem => marginItem.MarginAccountCurrency);
        }
        else
        {
            // Pro-rata example: oldMargin 300, quantity 10, close 4 gives 300*6/10 = 180. With a
            // direction margin of 500, the replacement is 500-300+180 = 380.
            ownedMarginAfterClose = oldMargin * (position.Quantity - closeQuantity) / position.Quantity;
            directionReplacementMargin = aggregate.GetDirectionMargin(position.IsLong) - oldMargin + ownedMarginAfterClose;
        }

        // Only the closing direction changes; the opposite direction's margin is carried over
        // unchanged.
        var nextAggregate = aggregate.WithDirectionMargin(position.IsLong, directionReplacementMargin);
        var nextMargin = CalculateSymbolMarginAccountCurrency(position.Symbol, nextAggregate);

        securityProfitAccountCurrency = profitAdjustment ??
            ConvertProfitToAccount(position.Symbol, closeAccounting.RealizedPnl, timestamp);
        commissionAccountCurrency = commissionAdjustment ??
            ConvertCommissionToAccount(position.Symbol, commission, timestamp);
        var accountStateUpdate = PrepareAccountStateUpdate(
            position.Symbol,
            currentMargin,
            nextMargin,
            securityProfitAccountCurrency +
                authoritativeSwapAdjustment,
            commissionAccountCurrency);

        // The last argument is true only when the whole position is closed.
        return new HedgeCloseFinancials(
            accountStateUpdate,
            commissionAccountCurrency,
            securityProfitAccountCurrency,
            ownedMarginAfterClose,
            recalculatedDirectionMargins,
            closeQuantity == position.Quantity);
    }

    /// <summary>
    /// Writes the cash result first. It then either replaces the whole direction's margins, when
    /// recalculated, or removes or shrinks just this position's margin.
    /// </summary>
    private void ApplyHedgePositionFinancials(HedgePosition position, HedgeCloseFinancials financials)
    {
        ApplyAccountStateUpdate(GetAccountState(position.Symbol), financials.NextCash);
        if (financials.RecalculatedDirectionMargins != null)
        {
            SetPositionComponentMarginsAccountCurrency(position.Symbol, position.IsLong, financials.RecalculatedDirectionMargins);
        }
        else
        {
            if (financials.RemovePositionMargin)
            {
                RemovePositionMargin(position);
            }
            else
            {
                SetPositionComponentMargin(position, financials.NextPositionMargin);
            }
        }
    }

    /// <summary>
    /// Gives the margin for the exposure slice from fromQuantity to toQuantity, so tiered schedules
    /// charge each slice at its own band. A fixed per-unit rate in cpp takes precedence: from 2 to
    /// 5 at 100 per unit is 300, which is then converted to account currency.
    /// </summary>
    private decimal CalculateIncrementalMarginAccountCurrency(
        Symbol symbol,
        decimal fromQuantity,
        decimal toQuantity,
        decimal price,
        DateTime timestamp)
    {
        if (cpp.TryGetValue(symbol, out var fixedMarginPerUnit))
        {
            if (fromQuantity < decimal.Zero || toQuantity < fromQuantity)
            {
                throw new ArgumentOutOfRangeException(nameof(fromQuantity));
            }

            return ConvertProfitToAccount(symbol, (toQuantity - fromQuantity) * fixedMarginPerUnit, timestamp);
        }

        // Without a fixed rate, a schedule in cpo is required.
        if (!cpo.TryGetValue(symbol, out var marginSchedule))
        {
            throw new InvalidOperationException($"Execution margin schedule is not configured for {symbol}");
        }

        if (fromQuantity < decimal.Zero || toQuantity < fromQuantity)
        {
            throw new ArgumentOutOfRangeException(nameof(fromQuantity));
        }

        // Both ends of the slice are priced at the same resolved price, so the notional grows only
        // with quantity.
        price = ResolveMarginPrice(symbol, price);
        var fromNotional = NativeEngine.CalculateRequiredMargin(fromQuantity, price, GetContractSize(symbol), decimal.One);
        var toNotional = NativeEngine.CalculateRequiredMargin(toQuantity, price, GetContractSize(symbol), decimal.One);
        // Notionals are converted from the profit currency into the schedule's notional currency
        // before the schedule is applied.
        var fromNotionalCurrency = ConvertPortfolioCurrency(
            GetProfitCurrency(symbol),
            marginSchedule.NotionalCurrency,
            fromNotional,
            timestamp);
        var toNotionalCurrency = ConvertPortfolioCurrency(
            GetProfitCurrency(symbol),
            marginSchedule.NotionalCurrency,
            toNotional,
            timestamp);
        // Rechecks the ordering after conversion, since the schedule needs a non-negative,
        // non-decreasing range.
        if (fromNotionalCurrency < decimal.Zero || toNotionalCurrency < fromNotionalCurrency)
        {
            throw new InvalidDataException($"Invalid cumulative margin notional for {symbol}");
        }

        // The schedule result is in its notional currency and is converted into the account
        // currency of the symbol's account state.
        var marginNotionalCurrency = marginSchedule.CalculateMargin(fromNotionalCurrency, toNotionalCurrency);
        var accountCurrency = GetAccountState(symbol).Config.AccountCurrency;
        return ConvertPortfolioCurrency(
            marginSchedule.NotionalCurrency,
            accountCurrency,
            marginNotionalCurrency,
            timestamp);
    }

    /// <summary>
    /// Gives each open position in one direction its own consecutive slice of cumulative quantity,
    /// earliest timestamp first with ties broken by Id. For example, quantities 3 and 2 take slices
    /// 0→3 and 3→5. Positions with no positive quantity get no entry. With no closing id, every
    /// position uses its own quantity.
    /// </summary>
    private List<(long PositionId, decimal MarginAccountCurrency)> CalculateDirectionMarginsAfterClose(
        Symbol symbol,
        bool isLong,
        decimal marginPrice,
        DateTime timestamp,
        long? closingPositionId = null,
        decimal adjustedRemainingQuantity = default)
    {
        var positions = GetOpenHedgePositions(GetAccountState(symbol))
            .Where(position => position.Symbol == symbol && position.IsLong == isLong)
            .OrderBy(position => position.Timestamp)
            .ThenBy(position => position.Id)
            .ToList();
        var margins = new List<(long PositionId, decimal MarginAccountCurrency)>(positions.Count);
        var previous = decimal.Zero;
        foreach (var position in positions)
        {
            var quantity = closingPositionId == position.Id ? adjustedRemainingQuantity : position.Quantity;
            if (quantity <= decimal.Zero)
            {
                continue;
            }

            var total = previous + quantity;
            margins.Add((position.Id, CalculateIncrementalMarginAccountCurrency(symbol, previous, total, marginPrice, timestamp)));
            previous = total;
        }

        return margins;
    }

    /// <summary>
    /// Replaces every cqn margin entry in one direction with the given list, so positions left out
    /// of it lose their entry. It then stores the summed direction margin in the symbol aggregate.
    /// </summary>
    private void SetPositionComponentMarginsAccountCurrency(
        Symbol symbol,
        bool isLong,
        IReadOnlyList<(long PositionId, decimal MarginAccountCurrency)> replacements)
    {
        var positions = GetOpenHedgePositions(GetAccountState(symbol))
            .Where(position => position.Symbol == symbol && position.IsLong == isLong)
            .ToList();
        var replacementIds = replacements.Select(replacement => replacement.PositionId).ToHashSet();
        // Each replacement must name an open position of this symbol and direction. This check
        // runs before any entry is removed.
        if (replacementIds.Any(replacementId => positions.All(position => position.Id != replacementId)))
        {
            throw new InvalidDataException($"Direction-seat margin replacement is incomplete for {symbol}");
        }

        foreach (var position in positions)
        {
            cqn.Remove(position.Id);
        }

        foreach (var replacement in replacements)
        {
            // Negative margins are rejected. TryAdd also rejects a position id listed twice.
            if (replacement.MarginAccountCurrency < decimal.Zero)
            {
                throw new InvalidDataException($"Invalid account-currency margin replacement for {symbol}");
            }

            if (!cqn.TryAdd(replacement.PositionId, replacement.MarginAccountCurrency))
            {
                throw new InvalidDataException(
                    $"Invalid account-currency margin replacement for {symbol}");
            }
        }

        var aggregate = GetMarginAggregate(symbol)
            .WithDirectionMargin(isLong, replacements.Sum(replacement => replacement.MarginAccountCurrency));
        // A symbol whose long and short margins are both zero is dropped from cqo rather than
        // stored with zeros.
        if (aggregate.Long == decimal.Zero && aggregate.Short == decimal.Zero)
        {
            cqo.Remove(symbol);
        }
        else
        {
            cqo[symbol] = aggregate;
        }
        csj++;
    }
    /// <summary>
    /// Get comprehensive execution account snapshots for all execution account states
    /// </summary>
    /// <param name="getCurrentClosePrice">Function to get current close price for open positions</param>
    /// <returns>List of execution account snapshots for all symbols</returns>
    public IReadOnlyList<ExecutionAccountSnapshot> GetExecutionAccountSnapshots(Func<Position, decimal> getCurrentClosePrice)
    {
        ArgumentNullException.ThrowIfNull(getCurrentClosePrice);

        // Ordinal ordering by AccountId makes the snapshot order independent of the dictionary's
        // own order.
        return cqi.Values
            .OrderBy(static storedSnapshot => storedSnapshot.Config.AccountId, StringComparer.Ordinal)
            .Select(storedSnapshot => CreateExecutionAccountSnapshot(storedSnapshot, getCurrentClosePrice))
            .ToList();
    }

    /// <summary>
    /// Checks every argument before writing anything, then stores the commission evaluator,
    /// slippage, spread and spread model for the symbol, replacing any earlier values.
    /// </summary>
    public void SetExecutionEconomics(
        Symbol symbol,
        CommissionSchedule commissionSchedule,
        decimal slippageBps,
        decimal spread,
        ExecutionSpreadModel spreadModel = ExecutionSpreadModel.FixedPrice)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(commissionSchedule);
        // Validation is told whether the symbol is a CFD.
        commissionSchedule.Validate($"execution schedule for {symbol}", symbol.AssetClass == AssetClass.Cfd);
        if (slippageBps < decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(slippageBps));
        }
        if (spread < decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(spread));
        }
        if (!Enum.IsDefined(spreadModel))
        {
            throw new ArgumentOutOfRangeException(nameof(spreadModel));
        }
        // The enum's default value and SourceBidAsk take their spread from elsewhere, so a
        // non-zero configured spread is refused for them.
        if ((spreadModel == default(ExecutionSpreadModel) || spreadModel == ExecutionSpreadModel.SourceBidAsk) &&
            spread != 0m)
        {
            throw new ArgumentException(
                $"Execution spread model {spreadModel} cannot also apply a configured half spread",
                nameof(spread));
        }
        // The schedule components are copied into native structs for the native evaluator.
        var components = commissionSchedule.Components.Select(static component =>
                new NativeCommissionComponent
                {
                    Basis = component.Basis,
                    DiscountedAmount = component.DiscountedAmount,
                    ForeignRate = component.ForeignRate,
                    MinimumAmount = component.MinimumAmount,
                    MaximumAmount = component.MaximumAmount,
                }).ToArray();
        var groupKey = GetAccumulationGroupScopeKey(symbol, commissionSchedule);
        // Only schedules with an accumulation period join a group. A group shared across symbols
        // must keep identical cost terms, and a matching later schedule overwrites the stored one.
        if (commissionSchedule.AccumulationPeriod != default)
        {
            if (cpy.TryGetValue(groupKey, out var previous) &&
                !HasSameCostTerms(previous, commissionSchedule))
            {
                throw new InvalidOperationException(
                    "Commission accumulation group '" + commissionSchedule.AccumulationGroupId +
                    "' is already configured with different cost terms");
            }
            cpy[groupKey] = commissionSchedule;
        }
        cpv[symbol] = new CommissionEvaluatorSnapshot(
            commissionSchedule,
            new NativeCommissionScheduleEvaluator(components),
            ResolveAccumulationTimeZone(
                commissionSchedule.AccumulationTimeZoneId,
                symbol),
            groupKey);
        cqc[symbol] = slippageBps;
        cqd[symbol] = spread;
        cqe[symbol] = spreadModel;
    }
}
