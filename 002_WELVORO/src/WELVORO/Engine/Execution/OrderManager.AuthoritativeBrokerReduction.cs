/*
 * Applies a broker-confirmed close to local position state, using the broker's figures for
 * commission, swap, gross profit and balance change. It first checks the arguments and the
 * broker-reported remaining state, then resolves the pending stop/close order pair. It then
 * branches on the symbol's accounting mode. In hedging mode it picks exactly one hedge position
 * and hands the full or partial close to the hedge close helpers. In netting mode it computes a
 * native position transition, splits the open netting trade by the closed fraction, and only then
 * writes the position, settlement and trade records. Both paths end by passing the resolved order
 * pair to CompletePendingCloseOrder and returning the trade events together with the optional
 * order event.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using AccountingPosition = WELVORO.Engine.Portfolio.Position;
using DiagnosticsStopwatch = System.Diagnostics.Stopwatch;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Manages order execution and position management.
/// Implements the unified close request pipeline for all intents.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Applies a broker confirmation as an exact, order-specific position reduction.
    ///
    /// This entry point deliberately accepts the broker observation instead of deriving
    /// identity from position state. It can only operate on a pending local close order
    /// that already carries the same broker execution identity, then mutates the closed
    /// portions of exactly one entry trade and/or exactly one hedge position.
    ///
    /// Validation/native calculation is completed entirely into locals before state
    /// writes so resource, validation or native calculation failures cannot leave a
    /// partial broker-reported reduction behind.
    /// </summary>
    public AuthoritativeBrokerReductionResult ApplyAuthoritativeBrokerReduction(
        Symbol symbol,
        OrderDirection closeDirection,
        decimal closedQuantity,
        decimal exitPrice,
        DateTime executionTimeUtc,
        decimal expectedRemainingQuantity,
        TradeDirection? expectedRemainingDirection,
        decimal? expectedRemainingEntryPrice,
        AuthoritativeBrokerCloseEconomics brokerEconomics,
        long? targetEntryOrderId = null,
        long? brokerOrderProgressId = null,
        long? targetHedgePositionId = null)
    {
        // Null symbol or broker economics fails before any state is read.
        ArgumentNullException.ThrowIfNull(symbol, nameof(symbol));
        ArgumentNullException.ThrowIfNull(brokerEconomics, nameof(brokerEconomics));

        // A zero or negative close quantity is rejected, while a zero remaining quantity further
        // down is allowed and means the close was full.
        if (closedQuantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(closedQuantity));

        if (exitPrice <= decimal.Zero)
            throw new ArgumentOutOfRangeException(nameof(exitPrice));

        if (expectedRemainingQuantity < decimal.Zero)
            throw new ArgumentOutOfRangeException(nameof(expectedRemainingQuantity));

        // The remaining state must be self-consistent: zero remaining needs no direction and no
        // entry price, and positive remaining needs both, with a positive price. For example,
        // remaining 0 with direction Long throws, and remaining 3 with entry price 0 also throws.
        bool inconsistentRemainingState =
            (expectedRemainingQuantity == decimal.Zero &&
             (expectedRemainingDirection.HasValue || expectedRemainingEntryPrice.HasValue)) ||
            (expectedRemainingQuantity > decimal.Zero &&
             (!expectedRemainingDirection.HasValue || !expectedRemainingEntryPrice.HasValue || expectedRemainingEntryPrice.Value <= decimal.Zero));

        if (inconsistentRemainingState)
            throw new InvalidDataException("Expected broker-reported remaining direction and entry price are inconsistent with the remaining quantity.");

        // Only DateTimeKind.Utc passes, so Local or Unspecified values are rejected even if their
        // clock value happens to be UTC.
        if (executionTimeUtc.Kind != DateTimeKind.Utc)
            throw new InvalidDataException("Broker-confirmed close execution time must be UTC.");

        if (!isInitialized)
            throw new InvalidOperationException("The order manager is not initialized.");

        // Runs before the broker economics checks and before any portfolio or trade lookup for the
        // symbol.
        EnsureSymbolKnown(symbol);

        if (brokerEconomics.EntryPrice <= decimal.Zero)
            throw new InvalidDataException("Broker-reported entry price must be positive.");

        // A balance version of zero is treated as invalid, just like a negative one.
        if (brokerEconomics.BalanceVersion <= 0L)
            throw new InvalidDataException("Broker-reported balance version must be positive.");

        (Order Entry, Order StopLoss)? stopPair = ResolveStopOrders(brokerOrderProgressId, symbol, closeDirection, closedQuantity, exitPrice, executionTimeUtc);
        // Only PositionAccountingMode.Hedging takes the hedge branch, and every other mode falls
        // through to the netting path below.
        bool includeHedges = GetAccountingMode(symbol) == PositionAccountingMode.Hedging;

        if (includeHedges)
        {
            // When a pending order pair was resolved, its target position id narrows the
            // candidates; when stopPair is null, this filter matches every hedge.
            long? pendingTargetPositionId = stopPair?.Entry.TargetPositionId;

            // A hedge is a candidate only if the close direction reduces it (Long is reduced by
            // Sell, Short by Buy), it matches both optional position ids, it holds at least the
            // closed quantity, and, when targetEntryOrderId is given, its open trade carries that
            // entry order id.
            HedgePosition[] candidates = portfolio.GetHedgePositions(symbol)
                .Where(hedge => (hedge.Direction == TradeDirection.Long ? OrderDirection.Sell : OrderDirection.Buy) == closeDirection)
                .Where(hedge => !pendingTargetPositionId.HasValue || hedge.Id == pendingTargetPositionId.Value)
                .Where(hedge => !targetHedgePositionId.HasValue || hedge.Id == targetHedgePositionId.Value)
                .Where(hedge => hedge.Quantity >= closedQuantity &&
                    (!targetEntryOrderId.HasValue ||
                     (hedgeTradesByPositionId.TryGetValue(hedge.Id, out Trade? candidateTrade) &&
                      candidateTrade.EntryOrderId == targetEntryOrderId)))
                .ToArray();

            // Zero matches or several matches both throw, so the code never guesses which hedge
            // the broker closed.
            if (candidates.Length != 1)
                throw new InvalidDataException($"Cannot resolve exactly one hedge position for {symbol}: {candidates.Length} candidates matched.");

            HedgePosition hedgePosition = candidates[0];

            // Entry prices are compared with exact decimal equality, with no tolerance.
            if (hedgePosition.EntryPrice != brokerEconomics.EntryPrice)
                throw new InvalidDataException($"Broker entry price {brokerEconomics.EntryPrice:0.########} does not match hedge position {hedgePosition.Id} entry price {hedgePosition.EntryPrice:0.########}.");

            // With a hedge of 5 and a close of 2, the broker must report 3 remaining. Direction
            // and entry price are compared only when something remains.
            if (hedgePosition.Quantity - closedQuantity != expectedRemainingQuantity ||
                (expectedRemainingQuantity > decimal.Zero &&
                 (expectedRemainingDirection != hedgePosition.Direction || expectedRemainingEntryPrice != hedgePosition.EntryPrice)))
                throw new InvalidDataException($"Broker-reported remaining state does not match hedge position {hedgePosition.Id}.");

            Trade hedgeTrade = hedgeTradesByPositionId[hedgePosition.Id];
            // A close stamped before the trade's entry time is rejected before any write.
            if (executionTimeUtc < hedgeTrade.EntryTime)
                throw new InvalidDataException($"Broker close execution time {executionTimeUtc:O} precedes entry of hedge trade {hedgeTrade.Id} at {hedgeTrade.EntryTime:O}.");

            // The local commission calculation is kept for its quote, but its account amount is
            // replaced by the broker's commission cost, and the reporting amount is converted from
            // that same broker figure.
            var hedgeCommission = CalculateCommission(symbol, closedQuantity, exitPrice, closeDirection == OrderDirection.Buy, executionTimeUtc, 0L, true, "authoritative-broker-close");
            hedgeCommission.AccountAmount = brokerEconomics.CommissionCost;
            hedgeCommission.ReportingAmount = ConvertCommissionToReporting(symbol, brokerEconomics.CommissionCost, executionTimeUtc);

            TradeEvent[] hedgeTradeEvents;
            // Exact equality with the hedge quantity chooses a full close; any smaller quantity
            // takes the partial path.
            if (closedQuantity == hedgePosition.Quantity)
            {
                // The open trade is read before the close so that its Id can find the closed
                // record in closedTradeIndexById afterwards.
                Trade openHedgeTrade = hedgeTradesByPositionId[hedgePosition.Id];
                CloseHedgePosition(hedgePosition, exitPrice, executionTimeUtc, null, hedgeCommission, false, brokerEconomics);
                Trade closedHedgeTrade = closedTrades[closedTradeIndexById[openHedgeTrade.Id]];
                hedgeTradeEvents = [new TradeEvent(closedHedgeTrade, false, null)];
            }
            else
            {
                // Snapshotting the existing closed trade ids lets the one record added by the
                // partial close be found; Single throws unless exactly one new closed trade
                // appears.
                HashSet<long> existingClosedTradeIds = closedTrades.Select(trade => trade.Id).ToHashSet();
                PartiallyCloseHedgePosition(hedgePosition, closedQuantity, exitPrice, executionTimeUtc, null, hedgeCommission, false, brokerEconomics);
                Trade remainingHedgeTrade = hedgeTradesByPositionId[hedgePosition.Id];
                Trade closedHedgeTrade = closedTrades.Single(trade => !existingClosedTradeIds.Contains(trade.Id));
                // Events list the closed portion first, then the trade that remains open on the
                // hedge.
                hedgeTradeEvents = [new TradeEvent(closedHedgeTrade, false, null), new TradeEvent(remainingHedgeTrade, true, null)];
            }

            // The pending order is completed only after the hedge state has been changed.
            OrderEvent? hedgeOrderEvent = CompletePendingCloseOrder(stopPair);
            return new AuthoritativeBrokerReductionResult(hedgeTradeEvents, hedgeOrderEvent);
        }

        var position = portfolio.GetPosition(symbol);
        if (position.IsFlat)
            throw new InvalidDataException($"No open netting position exists for {symbol}.");

        // A long netting position is reduced by Sell and a short one by Buy; any other direction
        // would add to the position instead.
        OrderDirection reducingDirection = position.IsLong ? OrderDirection.Sell : OrderDirection.Buy;
        if (closeDirection != reducingDirection)
            throw new InvalidDataException($"Broker close direction {closeDirection} does not reduce netting position {position.Quantity:0.########} for {symbol}.");

        // For a short position of -3 and a Buy of 2, the remaining quantity is 1 with direction
        // Short.
        if (closedQuantity > Math.Abs(position.Quantity))
            throw new InvalidDataException($"Broker close quantity {closedQuantity:0.########} exceeds netting position {position.Quantity:0.########} for {symbol}.");

        decimal remainingQuantity = Math.Abs(position.Quantity) - closedQuantity;
        TradeDirection remainingDirection = position.IsLong ? TradeDirection.Long : TradeDirection.Short;

        // The broker entry price must equal the netting average price exactly.
        if (position.AveragePrice != brokerEconomics.EntryPrice)
            throw new InvalidDataException($"Broker entry price {brokerEconomics.EntryPrice:0.########} does not match netting average price {position.AveragePrice:0.########} for {symbol}.");

        if (remainingQuantity != expectedRemainingQuantity ||
            (expectedRemainingQuantity > decimal.Zero &&
             (expectedRemainingDirection != remainingDirection || expectedRemainingEntryPrice != position.AveragePrice)))
            throw new InvalidDataException($"Broker-reported remaining state does not match netting position {position.Quantity:0.########} for {symbol}.");

        // As in the hedge branch, the broker commission overrides the locally calculated amount,
        // while the quote is kept.
        var commission = CalculateCommission(symbol, closedQuantity, exitPrice, closeDirection == OrderDirection.Buy, executionTimeUtc, 0L, true, "authoritative-broker-close");
        commission.AccountAmount = brokerEconomics.CommissionCost;
        commission.ReportingAmount = ConvertCommissionToReporting(symbol, brokerEconomics.CommissionCost, executionTimeUtc);

        // Buy is positive and Sell negative, so closing 2 of a long 5 passes -2 to the native
        // calculation.
        decimal signedCloseQuantity = closeDirection == OrderDirection.Buy ? closedQuantity : -closedQuantity;
        NativePositionTransition transition = NativeEngine.CalculateNettingPositionTransition(
            position.Quantity,
            position.AveragePrice,
            signedCloseQuantity,
            exitPrice,
            GetLeverage(symbol),
            commission.Quote.SourceAmount,
            GetContractSize(symbol));

        // Any transition kind other than partial or full close throws here, while nothing has yet
        // been written.
        if (transition.TransitionKind is not (NativePositionTransitionKind.PartialClose or NativePositionTransitionKind.FullClose))
            throw new InvalidDataException($"Unexpected native transition {transition.TransitionKind} for broker close on {symbol}.");

        // The looked-up trade, possibly null, goes through EnsureNettingTradeMatchesPosition
        // before the code uses it.
        openNettingTrades.TryGetValue(symbol, out Trade? nettingTrade);
        EnsureNettingTradeMatchesPosition(nettingTrade, position, symbol);
        Trade openTrade = nettingTrade!;

        if (executionTimeUtc < openTrade.EntryTime)
            throw new InvalidDataException($"Broker close execution time {executionTimeUtc:O} precedes entry of netting trade {openTrade.Id} at {openTrade.EntryTime:O}.");

        // Gross profit comes from the broker rather than from the transition's realized PnL.
        decimal grossProfit = brokerEconomics.GrossProfit;
        decimal swapReporting = ConvertAccountAmountToReporting(symbol, brokerEconomics.SwapAdjustment, executionTimeUtc);

        Trade? remainingTrade = null;
        Trade closedTrade;
        if (transition.TransitionKind == NativePositionTransitionKind.PartialClose)
        {
            // Accumulated amounts are split by the closed fraction. With an open quantity of 4, a
            // close of 1 and a commission of 8, the fraction is 0.25, so 2 goes to the closed
            // trade and 6 stays open; the two parts always sum to the original.
            decimal closedFraction = transition.ClosedQuantity / openTrade.Quantity;
            decimal closedCommission = openTrade.Commission * closedFraction;
            decimal closedCommissionReporting = openTrade.CommissionReportingCurrency * closedFraction;
            decimal closedSwap = openTrade.Swap * closedFraction;
            decimal closedSwapReporting = openTrade.SwapReportingCurrency * closedFraction;
            decimal closedFavorableExcursion = openTrade.MaxFavorableExcursion * closedFraction;
            decimal closedAdverseExcursion = openTrade.MaxAdverseExcursion * closedFraction;

            // The closed slice carries its share of the prior costs and excursions. The record is
            // closed with the broker commission and gross profit, and then the broker close
            // commission (reporting), swap adjustment and converted swap are added on top.
            closedTrade = new Trade(openTrade.Symbol, openTrade.Direction, openTrade.EntryTime, openTrade.EntryPrice, transition.ClosedQuantity, openTrade.ContractSize)
            {
                EntryOrderId = openTrade.EntryOrderId,
                Tag = openTrade.Tag,
                Commission = closedCommission,
                CommissionReportingCurrency = closedCommissionReporting,
                Swap = closedSwap,
                SwapReportingCurrency = closedSwapReporting,
                MaxFavorableExcursion = closedFavorableExcursion,
                MaxAdverseExcursion = closedAdverseExcursion
            }.Close(exitPrice, executionTimeUtc, commission.AccountAmount, null, grossProfit) with
            {
                CommissionReportingCurrency = closedCommissionReporting + commission.ReportingAmount,
                Swap = closedSwap + brokerEconomics.SwapAdjustment,
                SwapReportingCurrency = closedSwapReporting + swapReporting
            };

            // The remaining trade is a copy of the open trade that keeps its other fields, with
            // its quantity taken from the transition and the closed shares subtracted.
            remainingTrade = openTrade with
            {
                Quantity = Math.Abs(transition.NewSignedQuantity),
                Commission = openTrade.Commission - closedCommission,
                CommissionReportingCurrency = openTrade.CommissionReportingCurrency - closedCommissionReporting,
                Swap = openTrade.Swap - closedSwap,
                SwapReportingCurrency = openTrade.SwapReportingCurrency - closedSwapReporting,
                MaxFavorableExcursion = openTrade.MaxFavorableExcursion - closedFavorableExcursion,
                MaxAdverseExcursion = openTrade.MaxAdverseExcursion - closedAdverseExcursion
            };
        }
        else
        {
            // On a full close, the whole accumulated commission and swap stay on the trade, and
            // the broker amounts are added to them.
            closedTrade = openTrade.Close(exitPrice, executionTimeUtc, commission.AccountAmount, null, grossProfit) with
            {
                CommissionReportingCurrency = openTrade.CommissionReportingCurrency + commission.ReportingAmount,
                Swap = openTrade.Swap + brokerEconomics.SwapAdjustment,
                SwapReportingCurrency = openTrade.SwapReportingCurrency + swapReporting
            };
        }

        // The local settlement cash impact has the locally converted realized PnL subtracted and
        // the commission added back. For example, 90 - 100 + 10 gives 0, and the broker's net
        // balance change is then added to that.
        var settlement = CalculateNettingSettlement(symbol, transition, Math.Abs(position.Quantity), exitPrice, executionTimeUtc, commission.AccountAmount, null);
        decimal cashImpact = settlement.CashImpact - ConvertProfitToAccount(symbol, transition.RealizedPnl, executionTimeUtc) + commission.AccountAmount;

        var authoritativeSettlement = settlement;
        authoritativeSettlement.CashImpact = cashImpact + brokerEconomics.NetBalanceChange;
        authoritativeSettlement.ConvertedCommission = brokerEconomics.CommissionCost;

        // State writes start here, after all validation and the native calculation are done.
        portfolio.SetPosition(symbol, transition.NewSignedQuantity, transition.NewAveragePrice);
        ApplySettlement(symbol, authoritativeSettlement);

        // A partial close replaces the open trade with the remainder, records the closed slice
        // separately, and points the symbol at the remainder. A full close replaces the open trade
        // with its closed form and drops the symbol's netting trade entry.
        if (remainingTrade != null)
        {
            ReplaceOpenTrade(openTrade, remainingTrade);
            AddClosedTrade(closedTrade);
            openNettingTrades[symbol] = remainingTrade;
        }
        else
        {
            ReplaceOpenTrade(openTrade, closedTrade);
            openNettingTrades.Remove(symbol);
        }

        // The trading day is recorded from the UTC date of the execution time, and the symbol
        // caches are invalidated after every write.
        RecordCommissionQuote(symbol, commission.Quote);
        RecordTradingDay(symbol, executionTimeUtc.Date, null);
        InvalidateSymbolCaches(symbol);

        OrderEvent? orderEvent = CompletePendingCloseOrder(stopPair);

        // The capacity matches the event count: the closed trade always comes first, and the
        // remaining trade follows only on a partial close.
        List<TradeEvent> tradeEvents = new(remainingTrade == null ? 1 : 2)
        {
            new TradeEvent(closedTrade, false, null)
        };
        if (remainingTrade != null)
            tradeEvents.Add(new TradeEvent(remainingTrade, true, null));

        return new AuthoritativeBrokerReductionResult(tradeEvents, orderEvent);
    }
}
