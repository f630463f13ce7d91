/*
 * Reprices open orders for a cash dividend. Inputs, policy, broker identity and lot shape are
 * validated first. Qualifying orders then have their limit and stop lowered by the per-share
 * amount, each result goes through the symbol's native grid, and adjusted copies are swapped into
 * the books in order of Id. Open orders are reconciled, and one mutation event is published if
 * anything changed. Private helpers check that open orders and trades are indexed consistently,
 * adjust prices to the grid and apply position transitions.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELVORO.Engine.Execution
{
    public sealed partial class OrderManager : IOrderExecutionContext
    {
        /// <summary>
        /// Returns how many orders were adjusted. Zero means either nothing qualified or the amount
        /// was below the 0.01 threshold.
        /// </summary>
        public int ApplyCorporateActionCashDividendOpenOrders(
            Symbol symbol,
            decimal cashAmountPerShare,
            CorporateActions.CorporateActionPolicy policy,
            DateTime effectiveAtUtc)
        {
            ArgumentNullException.ThrowIfNull(symbol);
            ArgumentNullException.ThrowIfNull(policy);
            if (cashAmountPerShare <= 0) throw new ArgumentOutOfRangeException(nameof(cashAmountPerShare));
            // Any other Kind is rejected, including Unspecified.
            if (effectiveAtUtc.Kind != DateTimeKind.Utc) throw new InvalidOperationException("Corporate-action effective time must be UTC.");
            policy.Validate(symbol);
            ValidateCorporateActionOrderIdentity(symbol, policy);
            // This check comes after all validation, so a bad policy or identity still throws even
            // when the call changes nothing.
            if (cashAmountPerShare < 0.01m)
                return 0;
            EnsureLotConstructible(symbol);

            // Every adjustment is computed and validated before any replacement. A throw for one
            // order therefore leaves every order unchanged.
            var mutations = new List<(Order Backup, Order Adjusted)>();
            // Sorting by Id fixes the order of replacements and of the published mutations.
            foreach (var order in GetOpenOrders(symbol).OrderBy(static candidate => candidate.Id).ToArray())
            {
                ValidateOpenOrderIndex(order);
                OrderLifecycleValidator.ValidatePendingRecovery(order);
                if (!IsCorporateActionOrder(order)) continue;
                if (order.DoNotReduce) continue;
                // A null price stays null, and a stop-limit has both prices shifted. For example,
                // a limit of 50.00 with 0.37 gives 49.63 before grid adjustment. A limit of 0.30
                // with 0.50 makes AdjustGridPrice throw.
                var adjustedLimit = order.LimitPrice is null ? (decimal?)null : AdjustGridPrice(symbol, order.LimitPrice.Value - cashAmountPerShare);
                var adjustedStop = order.StopPrice is null ? (decimal?)null : AdjustGridPrice(symbol, order.StopPrice.Value - cashAmountPerShare);
                // The original record is kept as Backup, so the event can report the before and
                // after prices.
                var adjusted = order with { LimitPrice = adjustedLimit, StopPrice = adjustedStop };
                OrderLifecycleValidator.ValidatePendingRecovery(adjusted);
                mutations.Add((order, adjusted));
            }
            foreach (var mutation in mutations)
            {
                ReplaceOrder(mutation.Backup, mutation.Adjusted);
                // Each replacement is checked immediately, before the next one is applied.
                AssertPostMutationOrder(mutation.Backup.Id, mutation.Adjusted);
            }
            // Reconciliation runs even when no order was adjusted.
            ReconcileOpenOrders(symbol);
            // No trades are affected by a dividend, so the trade-mutation list is empty.
            if (mutations.Count > 0)
                coy.Publish(new CorporateActionMutationEvent(
                    symbol, "CashDividendOpenOrders", policy.Version, GetExecutionAccountId(symbol),
                    mutations.Select(static mutation => new CorporateActionOrderMutation(
                        mutation.Adjusted.Id, mutation.Adjusted.LimitPrice, mutation.Adjusted.StopPrice,
                        mutation.Backup.LimitPrice, mutation.Backup.StopPrice)).ToArray(),
                    Array.Empty<CorporateActionTradeMutation>(), effectiveAtUtc));
            return mutations.Count;
        }

        private void ValidateCorporateActionOrderIdentity(Symbol symbol, CorporateActions.CorporateActionPolicy policy)
        {
            // The identity check is skipped when no broker configuration is found for the symbol.
            var configuration = TryGetBrokerConfiguration(symbol);
            if (configuration is not null) policy.ValidateExecutionIdentity(symbol, configuration.Config.BrokerId, configuration.Config.BrokerAccountId, configuration.Config.IsSimulatedAccount);
        }

        private void EnsureLotConstructible(Symbol symbol)
        {
            var spec = GetBrokerConfiguration(symbol);
            // Only descriptors with exactly one unit per lot, counted in Contracts, are accepted.
            if (spec.UnitsPerLot != 1m || spec.QuantityUnit != OrderQuantityUnit.Contracts)
                throw new NotSupportedException($"Broker execution descriptor for symbol '{symbol}' is not executable by the engine.");
            // Called only for its checks; the returned tick size is discarded.
            GetTickSize(symbol, 0m);
        }

        /// <summary>
        /// Only buy limits and sell stops or stop-limits qualify. Sell limits and buy stops are
        /// never repriced here.
        /// </summary>
        private static bool IsCorporateActionOrder(Order order) =>
            (order.Direction == OrderDirection.Buy && order.Type == OrderType.Limit)
            || (order.Direction == OrderDirection.Sell && (order.Type == OrderType.Stop || order.Type == OrderType.StopLimit));

        private static decimal FloorNonNegative(decimal value)
        {
            if (value < 0) throw new InvalidDataException("Value must not be negative.");
            // Zero and positive values are floored, so 2.7 gives 2.
            return decimal.Floor(value);
        }

        private decimal AdjustGridPrice(Symbol symbol, decimal value)
        {
            if (!cps.TryGetValue(symbol, out var specification))
                throw new InvalidOperationException($"Broker execution descriptor is required for corporate-action adjusted-grid mutation for symbol '{symbol}'.");
            // A symbol without an entry in cps throws. A grid result of zero or less is also
            // rejected.
            var adjusted = specification.NativeGrid.Floor(value);
            if (adjusted <= 0)
                throw new InvalidDataException($"Corporate-action adjusted grid price for symbol '{symbol}' is not positive.");
            return adjusted;
        }

        private static decimal Vwap(decimal value, decimal volume, decimal totalCost)
            => WELVORO.Engine.Native.NativeEngine.ApplyCorporateActionSplit(volume, value, volume, totalCost).Price;

        private void ValidateTradeHistoryIndex(Trade trade)
        {
            // The index in cpk must point at this exact trade in cpj, and the Id must occur
            // exactly once. The count is a full scan of cpj.
            if (!cpk.TryGetValue(trade.Id, out var index) || index < 0 || index >= cpj.Count || cpj[index] != trade
                || cpj.Count(candidate => candidate.Id == trade.Id) != 1)
                throw new InvalidDataException($"Trade {trade.Id} is not consistently indexed in the trade history.");
        }

        private void ValidateOpenOrderIndex(Order order)
        {
            // The order must match in cpd, cpb, the per-symbol list in cpc and the cpg/cpf
            // history. In each collection its Id must appear exactly once.
            if (!cpd.TryGetValue(order.Id, out var indexed) || indexed != order
                || cpb.Count(candidate => candidate.Id == order.Id) != 1 || !cpb.Contains(order)
                || !cpc.TryGetValue(order.Symbol, out var symbolOrders)
                || symbolOrders.Count(candidate => candidate.Id == order.Id) != 1 || !symbolOrders.Contains(order)
                || !cpg.TryGetValue(order.Id, out var historyIndex) || historyIndex < 0 || historyIndex >= cpf.Count
                || cpf[historyIndex] != order || cpf.Count(candidate => candidate.Id == order.Id) != 1)
                throw new InvalidDataException($"Open order {order.Id} is not consistently indexed across order books and history.");
        }

        private decimal ApplyPositionTransition(Symbol symbol, NativePositionTransition transition, decimal quantity, decimal price, DateTime timestamp, decimal? commission = null)
        {
            // Commit runs only if compute returns without throwing. The converted commission is
            // returned to the caller.
            var result = ComputePositionTransition(symbol, transition, quantity, price, timestamp, commission, null);
            CommitPositionTransition(symbol, result);
            return result.ConvertedCommission;
        }
    }
}
