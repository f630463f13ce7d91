using WELVORO.Core.Models;
using WELVORO.Core.Events;
using WELVORO.Engine.Portfolio;
using WELVORO.Engine.Native;
namespace WELVORO.Engine.Execution;

/// <summary>
/// Manages the lifecycle of trading orders from submission to execution,
/// including validation, margin checking, and fill processing.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    // Admits a batch of orders. While the engine warms up, the orders are only mapped.
    // Otherwise the whole batch is rejected with a single reason when trading is halted
    // or any member fails validation; if not, every order is submitted. Events are
    // raised after the whole batch has been stored.
    private IReadOnlyList<Order> SubmitOrders(IReadOnlyList<Order> orders)
    {
        // An empty batch stores nothing and raises no events.
        if (orders.Count == 0)
            return Array.Empty<Order>();

        // During warm-up, orders are mapped without halt, size or margin checks, and no events are
        // raised. A null IsWarmingUp counts as not warming up.
        if (IsWarmingUp?.Invoke() ?? false)
            return orders.Select(DeferDuringWarmup).ToArray();

        string? batchRefusal = null;

        // The halt only applies when at least one order opens a position, so a batch made up only
        // of closing orders skips it and goes on to validation. The refusal uses crs, or a default
        // message when crs is null.
        if (orders.Any(IsOpeningOrder) && crr)
        {
            batchRefusal = crs ?? "Trading is halted.";
        }
        else
        {
            foreach (var order in orders)
            {
                // A size failure is tolerated when the order closes an existing position, so only
                // orders that do not close one are held to the size limits.
                if (!ValidateOrderSize(order.Symbol, order.Quantity, out var sizeReason)
                    && !FindPositionClosedByOrder(order).HasValue)
                {
                    batchRefusal = "Invalid order size: " + sizeReason;
                    break;
                }

                if (TargetsHedgePosition(order)
                    && !TryResolveTargetHedgePosition(order, out _, out var hedgeReason))
                {
                    batchRefusal = hedgeReason;
                    break;
                }

                if (!PassesPreTradeChecks(order, order.SubmittedTime, out var checkReason))
                {
                    batchRefusal = checkReason;
                    break;
                }
            }
        }

        // Every order in the batch is rejected with the first failing reason, including orders
        // that would have passed on their own.
        if (batchRefusal != null)
        {
            var rejected = new List<Order>(orders.Count);

            foreach (var order in orders)
            {
                var rejectedOrder = order.Reject(batchRefusal, order.SubmittedTime);
                StoreOrder(rejectedOrder);
                rejected.Add(rejectedOrder);
            }

            // Events are raised only after every order has been stored, so a handler never sees a
            // partly stored batch.
            foreach (var rejectedOrder in rejected)
            {
                RaiseOrderEvent(new OrderEvent(rejectedOrder, OrderStatus.Rejected));
            }

            return rejected;
        }

        var submitted = new List<Order>(orders.Count);

        foreach (var order in orders)
        {
            // Hedge closes are reserved only after the whole batch has passed validation, so a
            // rejected batch never holds a reservation.
            if (TargetsHedgePosition(order))
            {
                ReserveHedgeClose(order.Symbol, order.SubmittedTime.Date, order.TargetPositionId);
            }

            var submittedOrder = order.Submit();
            RegisterActiveOrder(submittedOrder);
            StoreOrder(submittedOrder);
            IndexOrder(submittedOrder);
            submitted.Add(submittedOrder);
        }

        // Submit events follow the same rule as rejections: all orders are stored and indexed
        // before any event is raised.
        foreach (var submittedOrder in submitted)
        {
            RaiseOrderEvent(new OrderEvent(submittedOrder, OrderStatus.Submitted));
        }

        return submitted;
    }

    /// <summary>
    /// Sets whether new prices are rounded to the nearest tick increment.
    /// </summary>
    public void SetRoundPricesToTick(Symbol symbol, bool round)
    {
        cpu[symbol] = round;
    }

    /// <summary>
    /// Gets whether new prices are rounded to the nearest tick increment.
    /// </summary>
    public bool GetRoundPricesToTick(Symbol symbol)
    {
        // There is no default, so every symbol must be configured before its prices are rounded.
        if (!cpu.TryGetValue(symbol, out var round))
        {
            throw new InvalidOperationException(
                $"Price rounding to tick is not configured for symbol '{symbol}'.");
        }

        return round;
    }

    /// <summary>
    /// Validates order size against symbol constraints.
    /// </summary>
    public bool ValidateOrderSize(Symbol symbol, decimal quantity, out string reason)
    {
        var sizeLimits = GetSymbolSizeLimits(symbol);
        reason = string.Empty;

        if (quantity < sizeLimits.Minimum)
        {
            reason = $"Order size {quantity} below minimum {sizeLimits.Minimum}";
            return false;
        }

        if (quantity > sizeLimits.Maximum)
        {
            reason = $"Order size {quantity} exceeds maximum {sizeLimits.Maximum}";
            return false;
        }

        if (sizeLimits.EnforceStep)
        {
            // The step is measured from the minimum, not from zero. With minimum 0.01 and step
            // 0.02, the size 0.05 passes because 0.04 % 0.02 = 0, but 0.04 fails because 0.03 %
            // 0.02 = 0.01. A step of zero makes decimal % throw DivideByZeroException.
            if ((quantity - sizeLimits.Minimum) % sizeLimits.Step != 0m)
            {
                reason = $"Order size {quantity} violates lot step {sizeLimits.Step} (min {sizeLimits.Minimum})";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rounds a price to the nearest valid tick increment.
    /// </summary>
    /// <param name="symbol">The trading symbol.</param>
    /// <param name="price">The price to round.</param>
    /// <returns>The rounded price.</returns>
    public decimal RoundPriceToTick(Symbol symbol, decimal price)
    {
        var rounded = RoundTemplateToTick(symbol, price);

        // Only a positive input is guarded. Zero or negative prices are returned as the grid
        // rounds them.
        if (price > 0 && rounded <= 0)
        {
            throw new InvalidOperationException($"Rounding price {price:F8} to tick produced a non-positive value for symbol '{symbol}'.");
        }

        return rounded;
    }

    private decimal RoundTemplateToTick(Symbol symbol, decimal price)
    {
        if (!GetRoundPricesToTick(symbol))
        {
            return price;
        }

        if (!cps.TryGetValue(symbol, out var priceData))
        {
            throw new InvalidOperationException($"No tick grid is registered for symbol '{symbol}'.");
        }

        return priceData.NativeGrid.Round(price);
    }

    // Last refusal recorded by the margin check.
    public MarginRefusal? LastMarginRefusal => crt;

    /// <summary>
    /// Gets the total margin currently used across all account margin sequences.
    /// </summary>
    public decimal GetUsedMargin()
    {
        return cqi.Values.Sum(GetAccountMargin);
    }

    private decimal GetAccountUsedMargin(AccountMarginSequence account)
    {
        return CalculateAccountUsedMargin(account);
    }

    /// <summary>
    /// Gets the account equity at close prices minus the margin currently in use.
    /// </summary>
    public decimal GetAvailableMargin()
    {
        if (crp == null)
        {
            throw new InvalidOperationException("Close price provider has not been configured.");
        }

        var usedMargin = GetUsedMargin();
        return GetAccountEquityUsingClosePrices(crp) - usedMargin;
    }

    private decimal GetAvailableMarginForSymbol(Symbol symbol)
    {
        if (crp == null)
        {
            throw new InvalidOperationException("Close price provider has not been configured.");
        }

        var account = FindAccountSequence(symbol);
        if (account != null)
        {
            return GetAccountEquity(account, crp) - GetAccountUsedMargin(account);
        }

        // A symbol with no account sequence falls back to the margin available across all
        // accounts.
        return GetAvailableMargin();
    }

    public decimal CalculateRequiredMargin(Order order, decimal price)
    {
        return CalculateOpeningMargin(order.Symbol, order.Quantity, price);
    }

    /// <summary>
    /// Calculates the margin, in account currency, that opening the given quantity
    /// at the given price would lock.
    /// </summary>
    public decimal CalculateOpeningMargin(Symbol symbol, decimal quantity, decimal price)
    {
        if (TryGetMarginRecalculationMode(symbol, out _))
        {
            return CalculateRecalculatedMargin(symbol, 0m, quantity, price, cru);
        }

        var requiredMargin = CalculateNativeMargin(symbol, quantity, price);
        return ConvertProfitToAccount(symbol, requiredMargin, cru);
    }

    private decimal CalculateNativeMargin(Symbol symbol, decimal quantity, decimal price)
    {
        return NativeEngine.CalculateRequiredMargin(quantity, RequirePositivePrice(symbol, price), GetContractSize(symbol), GetLeverage(symbol));
    }

    private static decimal RequirePositivePrice(Symbol symbol, decimal price)
    {
        if (price <= 0)
        {
            throw new InvalidOperationException($"Cannot calculate margin from a non-positive price for symbol '{symbol}'.");
        }

        return price;
    }

    /// <summary>
    /// Checks whether there is sufficient free margin to fill the order's remaining quantity.
    /// </summary>
    public bool HasSufficientMargin(Order order, decimal fillPrice, out string reason)
    {
        return ValidateOrderMargin(order, order.RemainingQuantity, fillPrice, out reason);
    }

    /// <summary>
    /// Checks whether the given quantity at the fill price can be opened without
    /// exceeding the free margin, including the expected commission. Records the
    /// refusal when the check fails.
    /// </summary>
    private bool ValidateOrderMargin(Order order, decimal quantity, decimal fillPrice, out string reason)
    {
        reason = string.Empty;

        if (!RequiresMarginCheck(order.Symbol))
        {
            return true;
        }

        // Fills that do not add exposure skip the margin and commission check entirely.
        if (!IncreasesExposure(order, quantity))
        {
            return true;
        }

        decimal requiredMargin;

        if (GetAccountingMode(order.Symbol) == PositionAccountingMode.Hedging)
        {
            if (TryGetMarginRecalculationMode(order.Symbol, out _))
            {
                // FilledQuantity is reset so that the recalculated margin covers the whole checked
                // quantity rather than what remains after earlier fills.
                requiredMargin = CalculateRecalculatedMargin(order with { Quantity = quantity, FilledQuantity = 0m }, fillPrice);
            }
            else
            {
                var nativeMargin = CalculateNativeMargin(order.Symbol, quantity, fillPrice);
                var accountMargin = ConvertProfitToAccount(order.Symbol, nativeMargin, cru);
                var exposure = GetHedgeExposure(order.Symbol);
                var currentMargin = CalculateHedgedMargin(order.Symbol, exposure);
                var isBuy = order.IsBuy;
                // The order's account margin is added to its own side, and only the growth of
                // hedged margin is charged. A fill that the opposite side offsets can need little
                // or no extra margin.
                var projectedExposure = exposure.WithSide(isBuy, exposure.GetSide(isBuy) + accountMargin);
                requiredMargin = CalculateHedgedMargin(order.Symbol, projectedExposure) - currentMargin;
            }
        }
        else
        {
            var position = coz.GetPosition(order.Symbol);
            var netting = NativeEngine.CalculateNettingPositionTransition(position.Quantity, position.AveragePrice, order.IsBuy ? quantity : -quantity, fillPrice, GetLeverage(order.Symbol), 0m, GetContractSize(order.Symbol));
            var nettingTransition = ProjectNettingTransition(order.Symbol, netting, Math.Abs(position.Quantity), fillPrice, cru, 0m, null);
            // Only the increase over the margin cqm already holds for the symbol is charged. A
            // symbol with no entry counts as zero.
            requiredMargin = nettingTransition.NextLockedMargin - cqm.GetValueOrDefault(order.Symbol);
        }

        // The last flag tells the estimator whether this check covers the order's full remaining
        // quantity.
        var commission = EstimateCommission(order.Symbol, quantity, fillPrice, order.IsBuy, cru, order.Id, quantity == order.RemainingQuantity, "MarginCheck");
        requiredMargin += ConvertCommissionToAccount(order.Symbol, commission.SourceAmount, cru);

        var availableMargin = GetAvailableMarginForSymbol(order.Symbol);

        // Required margin equal to the available margin passes.
        if (requiredMargin > availableMargin)
        {
            crt = new MarginRefusal(order.Id, requiredMargin, availableMargin, FindAccountSequence(order.Symbol)?.Config.AccountCurrency ?? crv);
            reason = $"Insufficient margin: required {requiredMargin:F2}, available {availableMargin:F2}";
            return false;
        }

        return true;
    }
}
