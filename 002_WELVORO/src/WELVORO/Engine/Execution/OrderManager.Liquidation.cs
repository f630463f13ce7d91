/*
 * Handles margin stop-out for the order manager: it picks the single largest open exposure, works
 * out how much of it to close, and closes that amount. Under pooled-hedge accounting each open
 * hedge is ranked by its entry in _effectiveNotionalsByHedge and reduced through a synthetic
 * market order; otherwise each netted position is ranked by its symbol's value in
 * _latestRatesBySymbol and closed through ClosePosition. The size is either the whole holding or
 * the result of a native stop-out calculation, repeated until the commission estimate stops
 * changing. Helpers also classify whether an order opens exposure and track trades whose volume is
 * below the symbol's minimum or step.
 */
using System.Runtime.InteropServices;
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    public IReadOnlyList<Order> AllOrders => _allOrders;
    public IReadOnlyList<Order> PendingOrders => _pendingOrders;
    public IReadOnlyList<Trade> AllTrades => _allTrades;
    public IReadOnlyList<CommissionSettlement> CommissionSettlements => _commissionSettlements;
    public bool IsStoppedOut => _stoppedOut;
    public bool AreNewEntriesHalted => _newEntriesHalted;

    /// <summary>
    /// The reason is kept only while halted, so lifting the halt discards any reason passed in.
    /// </summary>
    public void SetNewEntriesHalted(bool halted, string? reason = null)
    {
        _newEntriesHaltedReason = halted ? reason : null;
        _newEntriesHalted = halted;
    }

    /// <summary>
    /// Ties are broken deterministically: by lowest hedge Id in hedge mode, or by the ordinally
    /// first symbol name otherwise. For example, two hedges with notional 500 and Ids 7 and 3
    /// resolve to Id 3. An open item with no notional entry, or nothing open at all, throws rather
    /// than skipping liquidation.
    /// </summary>
    private void LiquidateLargestExposure(AccountState state, MarginLiquidationPolicy policy, decimal equity, decimal usedMargin, decimal targetMarginLevel, DateTime time, Func<Position, decimal> priceSelector)
    {
        if (state.Config.AccountingMode == PositionAccountingMode.PooledHedge)
        {
            HedgePosition? largestHedge = null;
            // Starting at decimal.MinValue lets the first hedge win even when its notional is zero
            // or negative.
            decimal largestHedgeNotional = decimal.MinValue;
            foreach (HedgePosition hedge in GetOpenHedges(state))
            {
                if (!_effectiveNotionalsByHedge.TryGetValue(hedge.Id, out decimal notional))
                    throw new InvalidDataException($"{StringTable.kh()}{hedge.Id}{StringTable.lk()}");

                if (notional > largestHedgeNotional
                    || (notional == largestHedgeNotional && (largestHedge == null || hedge.Id < largestHedge.Id)))
                {
                    largestHedge = hedge;
                    largestHedgeNotional = notional;
                }
            }

            if (largestHedge == null)
                throw new InvalidOperationException(StringTable.Nu());

            // A temporary Position carrying the hedge's signed quantity and entry price lets the
            // same priceSelector serve both accounting modes.
            var hedgeAsPosition = new Position
            {
                Symbol = largestHedge.Symbol,
                Quantity = largestHedge.SignedQuantity,
                AveragePrice = largestHedge.EntryPrice
            };
            decimal hedgePrice = NormalizePrice(largestHedge.Symbol, priceSelector(hedgeAsPosition));
            // isBuy is the opposite of the hedge side because closing a long hedge sells and
            // closing a short one buys.
            decimal hedgeQuantity = CalculateLiquidationQuantity(policy, largestHedge.Symbol, largestHedge.Id, largestHedge.Quantity, largestHedge.EntryPrice, hedgePrice, !largestHedge.IsLong, time, equity, usedMargin, targetMarginLevel);
            LiquidateHedgePosition(largestHedge, hedgeQuantity, hedgePrice, time);
            return;
        }

        Position? largestPosition = null;
        decimal largestPositionNotional = decimal.MinValue;
        foreach (Position position in GetOpenPositions(state))
        {
            if (!_latestRatesBySymbol.TryGetValue(position.Symbol, out decimal notional))
                throw new InvalidDataException($"{StringTable.Nr()}{position.Symbol}{StringTable.lk()}");

            if (notional > largestPositionNotional
                || (notional == largestPositionNotional
                    && (largestPosition == null
                        || StringComparer.Ordinal.Compare(position.Symbol.ToString(), largestPosition.Symbol.ToString()) < 0)))
            {
                largestPosition = position;
                largestPositionNotional = notional;
            }
        }

        if (largestPosition == null)
            throw new InvalidOperationException(StringTable.NV());

        decimal price = NormalizePrice(largestPosition.Symbol, priceSelector(largestPosition));
        decimal openQuantity = Math.Abs(largestPosition.Quantity);
        // Closing a short position is a buy, hence IsShort as the isBuy flag. The quantity is
        // passed as an absolute size.
        decimal liquidationQuantity = CalculateLiquidationQuantity(policy, largestPosition.Symbol, null, openQuantity, largestPosition.AveragePrice, price, largestPosition.IsShort, time, equity, usedMargin, targetMarginLevel);
        ClosePosition(largestPosition.Symbol, largestPosition, price, time, StringTable.Nv(), liquidationQuantity, false);
    }

    /// <summary>
    /// FullClose returns the whole quantity without estimating commission. Otherwise the result
    /// must lie in the range (0, quantity], or an exception is thrown.
    /// </summary>
    private decimal CalculateLiquidationQuantity(MarginLiquidationPolicy policy, Symbol symbol, long? hedgeId, decimal quantity, decimal entryPrice, decimal price, bool isBuy, DateTime time, decimal equity, decimal usedMargin, decimal targetMarginLevel)
    {
        if (policy == MarginLiquidationPolicy.FullClose)
            return quantity;

        decimal commission = EstimateCommissionInAccountCurrency(symbol, quantity, price, isBuy, time);
        decimal liquidationQuantity = 0m;
        decimal referencePrice = entryPrice;
        decimal contractSize = GetContractSize(symbol);
        decimal leverage = GetLeverage(symbol);

        // When the symbol has a recalculation mode, only Notional is accepted. The reference price
        // becomes the stored notional per unit, and contract size and leverage are set to 1, so
        // the native call works directly on notional. For example, a notional of 10,000 over a
        // quantity of 2 gives a reference price of 5,000.
        if (TryGetMarginRecalculationMode(symbol, out MarginRecalculationMode mode))
        {
            if (mode != MarginRecalculationMode.Notional)
                throw new NotSupportedException(StringTable.NW());

            decimal notional = hedgeId.HasValue
                ? _effectiveNotionalsByHedge.GetValueOrDefault(hedgeId.Value)
                : _latestRatesBySymbol.GetValueOrDefault(symbol);
            if (notional <= 0m)
                throw new InvalidDataException($"{StringTable.Nw()}{symbol}{StringTable.NX()}");

            referencePrice = notional / quantity;
            contractSize = 1m;
            leverage = 1m;
        }

        // Commission depends on the quantity closed, and the quantity depends on commission, so
        // the two are iterated to a fixed point. The loop stops once a recomputed commission
        // equals the previous one. If it is still changing after 16 passes, it throws.
        for (int iteration = 0; iteration < 16; iteration++)
        {
            VolumeConstraints constraints = GetVolumeConstraints(symbol);
            liquidationQuantity = NativeEngine.CalculateSmartStopOutQuantity(equity, usedMargin, targetMarginLevel, quantity, constraints.Step, referencePrice, contractSize, leverage, commission);
            decimal recalculatedCommission = EstimateCommissionInAccountCurrency(symbol, liquidationQuantity, price, isBuy, time);
            if (recalculatedCommission == commission)
                break;

            commission = recalculatedCommission;
            if (iteration == 15)
                throw new InvalidDataException($"{StringTable.Nx()}{symbol}{StringTable.Co()}");
        }

        if (liquidationQuantity <= 0m || liquidationQuantity > quantity)
            throw new InvalidDataException($"{StringTable.NY()}{liquidationQuantity}{StringTable.gU()}{StringTable.Ny()}{symbol}{StringTable.NZ()}{quantity}{StringTable.Co()}");

        return liquidationQuantity;
    }

    private decimal EstimateCommissionInAccountCurrency(Symbol symbol, decimal quantity, decimal price, bool isBuy, DateTime time)
    {
        // A zero quantity from the native calculation fails here, before the range check that
        // follows the loop.
        if (quantity <= 0m)
            throw new ArgumentOutOfRangeException(StringTable.MN());

        CommissionQuote quote = EstimateCommission(symbol, quantity, price, isBuy, time, 0L, true, StringTable.Ma());
        return ConvertCommissionToAccount(symbol, quote.SourceAmount, time);
    }

    /// <summary>
    /// The steps run in order: commission is charged on the closing direction, the market order is
    /// registered and then replaced by its filled copy, the hedge is closed or reduced using the
    /// filled order's Id, and exposure is recalculated before the event is raised.
    /// </summary>
    private void LiquidateHedgePosition(HedgePosition hedge, decimal quantity, decimal price, DateTime time)
    {
        if (quantity <= 0m || quantity > hedge.Quantity)
            throw new ArgumentOutOfRangeException(StringTable.MN());

        bool fullClose = quantity == hedge.Quantity;
        OrderDirection direction = hedge.IsLong ? OrderDirection.Sell : OrderDirection.Buy;
        CommissionCharge commission = CalculateCommissionCharge(hedge.Symbol, quantity, price, direction == OrderDirection.Buy, time, 0L, true, StringTable.Ma());

        Order order = Order.Market(hedge.Symbol, quantity, direction, time, fullClose ? OrderIntent.Close : OrderIntent.PartialClose, hedge.Id) with { Tag = StringTable.Nv() };
        Order filledOrder = FillOrderAtPrice(order, price, time);
        RegisterOrder(order);
        ReplaceOrder(order.Id, filledOrder);

        if (fullClose)
        {
            CloseHedgePosition(hedge, price, time, filledOrder.Id, commission, true, null);
            // Protections are dropped only on a full close, because a partially reduced hedge
            // keeps its protections.
            _positionProtectionsByHedge.Remove(hedge.Id);
        }
        else
        {
            ReduceHedgePosition(hedge, quantity, price, time, filledOrder.Id, commission, true, null);
        }

        RecalculateHedgeExposure(hedge.Symbol);
        RaiseOrderEvent(new OrderEvent(filledOrder, OrderStatus.Pending));
    }

    /// <summary>
    /// In hedge mode, an explicit close counts as opening only when no hedge can be resolved for
    /// it, and every other order opens. In netted mode, a flat or same-direction position means the
    /// order opens. An opposite order opens only if it exceeds the open size: with long 3, a sell
    /// of 5 returns true and a sell of 3 returns false.
    /// </summary>
    private bool IsOpeningOrder(Order order, decimal? quantity = null)
    {
        if (GetAccountingMode(order.Symbol) == PositionAccountingMode.PooledHedge)
        {
            if (IsExplicitClose(order))
                return !TryResolveHedgeClose(order, out _, out _);

            return true;
        }

        Position position = _positionManager.GetPosition(order.Symbol);
        if (position.IsFlat) return true;
        if (position.IsLong && order.IsBuy) return true;
        if (position.IsShort && !order.IsBuy) return true;

        decimal closingQuantity = quantity ?? order.RemainingQuantity;
        return closingQuantity > Math.Abs(position.Quantity);
    }

    /// <summary>
    /// Returns true only in pooled-hedge mode for Close or PartialClose intent.
    /// </summary>
    private bool IsExplicitClose(Order order)
    {
        bool explicitClose = GetAccountingMode(order.Symbol) == PositionAccountingMode.PooledHedge;
        if (explicitClose)
        {
            switch (order.Intent)
            {
                case OrderIntent.Close:
                case OrderIntent.PartialClose:
                    explicitClose = true;
                    break;
                default:
                    explicitClose = false;
                    break;
            }
        }

        return explicitClose;
    }

    /// <summary>
    /// The trade's Id is added to or removed from the set on every call, so membership always
    /// reflects the trade's latest quantity.
    /// </summary>
    private void UpdateSubMinimumTradeTracking(Trade trade)
    {
        if (IsVolumeBelowMinimum(GetVolumeConstraints(trade.Symbol), trade.Quantity))
            _hedgesProtectedForMarketClosure.Add(trade.Id);
        else
            _hedgesProtectedForMarketClosure.Remove(trade.Id);
    }

    private static bool IsVolumeBelowMinimum(VolumeConstraints constraints, decimal volume)
    {
        if (volume < constraints.Minimum) return true;
        // Off-step volumes count as below minimum. For example, with minimum 0.01 and step 0.01, a
        // volume of 0.015 leaves 0.005 and returns true.
        if (constraints.EnforceStep && (volume - constraints.Minimum) % constraints.Step != 0) return true;
        return false;
    }
}
