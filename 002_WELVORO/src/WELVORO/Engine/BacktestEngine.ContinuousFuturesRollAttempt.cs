/*
 * Rolls a continuous futures position from one contract to the next during a backtest by closing
 * every active trade at a mark price for the expiring contract and reopening it at a mark price
 * for the new one. The roll method snapshots per-trade commission first, fills the closing legs,
 * and hands them to the cash helper, which books only the commission added by the roll. It then
 * switches contracts and fills the reopening legs. Each reopened trade is tagged with its roll
 * group and any stop-loss or take-profit is carried over. The roll state is then updated, a roll
 * record is appended and the roll is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Engine.Execution;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine
{
    public sealed partial class BacktestEngine : IAlgorithmExecutionContext
    {
        /// <summary>
        /// True when a hedge position for the symbol has the same entry order id as the trade. The
        /// lookup uses only the entry order id.
        /// </summary>
        private bool IsLegacyRollTrade(Trade trade, Symbol symbol, long closeFillTime)
        {
            var hedge = wh.GetHedgePositions(symbol)
                .FirstOrDefault(item => item.EntryOrderId == trade.EntryOrderId);
            return hedge is not null
                   && trade.EntryOrderId == hedge.EntryOrderId;
        }

        /// <summary>
        /// Returns false only when no active trades are found to roll; once closing legs start, it
        /// always returns true, even if some reopen legs are rejected.
        /// </summary>
        private bool TryExecuteContinuousFuturesRoll(
            Symbol primarySymbol,
            ContinuousContractState state,
            int rollIndex,
            DateTime barTime,
            ContinuousRollKind requestedKind,
            bool isAutoRoll,
            FuturesAutoRollSource autoRollSource,
            bool autoRollEnabled)
        {
            var map = state.Map;
            var nextIndex = rollIndex + 1;
            var roll = map.Rolls[rollIndex];
            // When no bar pair is stored for this roll index, both bars are default and the
            // mark-price selection gets no bar to work from.
            var bar = state.ContractBars.TryGetValue(rollIndex, out var pair)
                ? pair
                : default;
            string? reason = null;

            decimal closeMarkPrice;
            decimal openMarkPrice;
            // A roll forced by missing contract data skips bar-based selection and uses the roll
            // map's own from/to prices directly.
            if (requestedKind == ContinuousRollKind.MissingContractData)
            {
                reason = roll.FromSymbol + ": Missing contract data";
                closeMarkPrice = roll.FromPrice;
                openMarkPrice = roll.ToPrice;
            }
            else
            {
                (closeMarkPrice, var closeReason) = SelectRollMarkPrice(
                    bar.Item1,
                    barTime,
                    state.LastPendingClose,
                    roll.FromPrice,
                    roll.FromSymbol);
                (openMarkPrice, var openReason) = SelectRollMarkPrice(
                    bar.Item2,
                    barTime,
                    ResolveBarTimeForContract(state, nextIndex, barTime),
                    roll.ToPrice,
                    roll.ToSymbol);
                // Only non-empty reasons are kept, so two empty reasons leave the note null rather
                // than an empty string.
                var joined = string.Join("; ", new[] { closeReason, openReason }.Where(value => !string.IsNullOrEmpty(value)));
                reason = joined is { Length: > 0 } ? joined : null;
            }

            var trades = ResolveActiveRollTrades(primarySymbol, state);
            if (trades.Count == 0)
            {
                return false;
            }

            // In lock-position mode, restoring protection on a reopened leg needs the hedge
            // position that leg created.
            var isLockPosition = state.AccountingMode == PositionAccountingMode.LockPosition;
            var oldLegs = new List<Order>();
            var newLegs = new List<Order>();
            var legGroupIds = new List<long>();
            var closedQuantity = 0m;
            var reopenedQuantity = 0m;
            var commission = 0m;
            var spreadAndSlippageCost = 0m;

            // Commission per trade id for this symbol, taken before any closing leg fills; the
            // cash step subtracts it to get only the commission the roll added.
            var commissionBefore = wj.AllTrades
                .Where(trade => trade.Symbol.Equals(primarySymbol))
                .ToDictionary(trade => trade.Id, trade => trade.Commission);
            var rollGroupIds = new List<long>();
            // Each active trade gets its own roll group id. It is stored in order so the reopen
            // pass can reuse the same id by index.
            foreach (var (quantity, direction, comment, positionId, _) in trades)
            {
                var rollGroupId = ResolveRollGroupId(primarySymbol, positionId);
                rollGroupIds.Add(rollGroupId);
                // Signed net quantity: long 3 and short 1 give a closed quantity of 2.
                closedQuantity += direction == TradeDirection.Long ? quantity : -quantity;

                // The close order takes the opposite side of the trade and targets the trade's
                // position id.
                var closeOrder = Order.Market(
                    primarySymbol,
                    quantity,
                    direction == TradeDirection.Long
                        ? OrderDirection.Sell
                        : OrderDirection.Buy,
                    barTime,
                    OrderIntent.Close,
                    positionId,
                    comment) with { Tag = RollTag, IsRollLeg = true };

                oldLegs.Add(wj.FillContinuousRollLeg(
                    closeOrder,
                    closeMarkPrice,
                    barTime,
                    rollGroupId));
            }

            // Must run after all closing fills so the trades those legs exited already carry their
            // final commission.
            ApplyCash(state, rollIndex, oldLegs, commissionBefore, rollGroupIds, ref commission);

            // Unfilled closing legs have no fill price and add no cost.
            foreach (var oldLeg in oldLegs.Where(order => order.FillPrice.HasValue))
            {
                // Cost is positive when the fill is worse than the mark. A buy filled at 101.5
                // against a 101.0 mark, for 2 contracts with size 50, adds 0.5 × 2 × 50 = 50.
                var slippage = oldLeg.IsBuy
                    ? oldLeg.FillPrice.Value - closeMarkPrice
                    : closeMarkPrice - oldLeg.FillPrice.Value;
                spreadAndSlippageCost += slippage
                                         * oldLeg.FilledQuantity
                                         * state.ContractSize;
            }

            // All closes are filled before this switch and all reopens after it, so the two passes
            // must not be merged.
            SwitchToNextContract(primarySymbol, state, openMarkPrice);

            for (var index = 0; index < trades.Count; index++)
            {
                var (quantity, direction, comment, _, protection) = trades[index];
                var rollGroupId = rollGroupIds[index];

                // Reopen orders carry no position id and open a fresh position on the same side as
                // the trade that was closed.
                var reopenOrder = Order.Market(
                    primarySymbol,
                    quantity,
                    direction == TradeDirection.Long
                        ? OrderDirection.Buy
                        : OrderDirection.Sell,
                    barTime,
                    OrderIntent.Open,
                    null,
                    comment) with { Tag = RollTag, IsRollLeg = true };

                var newLeg = wj.FillContinuousRollLeg(
                    reopenOrder,
                    openMarkPrice,
                    barTime,
                    rollGroupId);
                newLegs.Add(newLeg);

                // A rejected or unfilled reopen adds a message to the note. It then skips
                // quantity, cost, group tagging and protection for that trade.
                if (newLeg.Status != OrderStatus.Filled || !newLeg.FillPrice.HasValue)
                {
                    var rejectReason = newLeg.RejectReason;
                    var detail = rejectReason is { Length: > 0 }
                        ? "Reopen " + roll.ToSymbol + " rejected: " + rejectReason
                        : "Reopen " + roll.ToSymbol + " not filled";
                    reason = reason is null ? detail : reason + "; " + detail;
                    continue;
                }

                legGroupIds.Add(rollGroupId);
                reopenedQuantity += direction == TradeDirection.Long ? quantity : -quantity;

                var slippage = newLeg.IsBuy
                    ? newLeg.FillPrice.Value - openMarkPrice
                    : openMarkPrice - newLeg.FillPrice.Value;
                spreadAndSlippageCost += slippage
                                         * newLeg.FilledQuantity
                                         * state.ContractSize;

                // Trades opened by this leg are tagged with its roll group, and their full
                // commission counts toward the roll.
                foreach (var trade in wj.AllTrades)
                {
                    if (trade.EntryOrderId == newLeg.Id)
                    {
                        wa[trade.Id] = rollGroupId;
                        commission += trade.Commission;
                    }
                }

                // Protection is restored only if the old trade had a stop-loss or a take-profit.
                if (protection is null
                    || (!protection.StopLoss.HasValue && !protection.TakeProfit.HasValue))
                {
                    continue;
                }

                long? hedgeId = null;
                if (isLockPosition)
                {
                    hedgeId = wh.GetHedgePositions(primarySymbol)
                        .FirstOrDefault(item => item.EntryOrderId == newLeg.Id)?.Id;
                    // Without a matching hedge position there is nothing to attach protection to,
                    // so the trade is left unprotected.
                    if (!hedgeId.HasValue)
                    {
                        continue;
                    }
                }

                // Stop and target prices are converted from the old contract's price basis to the
                // new one's before they are restored.
                decimal? stopLoss = protection.StopLoss.HasValue
                    ? AdjustProtectionPrice(protection.StopLoss.Value)
                    : null;
                decimal? takeProfit = protection.TakeProfit.HasValue
                    ? AdjustProtectionPrice(protection.TakeProfit.Value)
                    : null;
                wj.RestoreProtection(
                    primarySymbol,
                    hedgeId,
                    stopLoss,
                    takeProfit,
                    direction == TradeDirection.Long,
                    protection.SetBarTime,
                    true);
            }

            // Gets only the quantity that actually reopened, which may be less than what was
            // closed.
            UpdateContinuousRollState(primarySymbol, state, rollIndex, barTime, reopenedQuantity, autoRollEnabled);

            vz.Add(new ContinuousFuturesRollRecord
            {
                Symbol = primarySymbol,
                FromContract = roll.FromSymbol,
                ToContract = roll.ToSymbol,
                RollTimeUtc = roll.RollTimeUtc,
                ExecutedAtUtc = barTime,
                Kind = requestedKind,
                AutoRoll = isAutoRoll,
                AutoRollSource = autoRollSource,
                FromPrice = closeMarkPrice,
                ToPrice = openMarkPrice,
                AdjustmentMode = map.Mode,
                Adjustment = roll.Adjustment,
                ClosedQuantity = closedQuantity,
                ReopenedQuantity = reopenedQuantity,
                CloseOrderIds = oldLegs.Select(order => order.Id).ToArray(),
                ReopenOrderIds = newLegs.Select(order => order.Id).ToArray(),
                RollGroupIds = legGroupIds.Distinct().ToArray(),
                CloseFillPrice = CalculateVwap(oldLegs),
                ReopenFillPrice = CalculateVwap(newLegs),
                Commission = commission,
                SpreadAndSlippageCost = spreadAndSlippageCost,
                Note = reason
            });

            if (wg is not null)
            {
                wg.LogInformation(
                    "ContinuousRoll {From}->{To} @ {Time} kind={Kind} closedQty={ClosedQty} close={Close:F4} openedQty={OpenedQty} open={Open:F4}",
                    roll.FromSymbol,
                    roll.ToSymbol,
                    barTime,
                    requestedKind,
                    closedQuantity,
                    closeMarkPrice,
                    reopenedQuantity,
                    openMarkPrice);
            }

            return true;

            // Converts a price from the rolled-out contract index to the next one using the roll
            // map.
            decimal AdjustProtectionPrice(decimal price)
                => ConvertRollPrice(map, rollIndex, nextIndex, price);
        }

        /// <summary>
        /// For each leg, finds trades it exited that were already in the commission snapshot. It
        /// adds their commission growth, marks them as closed by this roll index and, when groups
        /// are given, tags each with the group at the same index as the leg.
        /// </summary>
        private void ApplyCash(
            ContinuousContractState state,
            int rollIndex,
            List<Order> legs,
            Dictionary<long, decimal> commissionBefore,
            List<long>? legGroups,
            ref decimal commission)
        {
            for (var legIndex = 0; legIndex < legs.Count; legIndex++)
            {
                var leg = legs[legIndex];
                foreach (var trade in wj.AllTrades)
                {
                    if (trade.ExitOrderId != leg.Id)
                    {
                        continue;
                    }

                    // Trades missing from the snapshot are skipped, so only commission added to
                    // trades that existed before the roll is counted.
                    if (!commissionBefore.TryGetValue(trade.Id, out var before))
                    {
                        continue;
                    }

                    commission += trade.Commission - before;
                    state.RollClosedTradeSegments[trade.Id] = rollIndex;
                    if (legGroups != null)
                    {
                        wa[trade.Id] = legGroups[legIndex];
                    }
                }
            }
        }
    }
}
