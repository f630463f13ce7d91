/*
 * Reads and amends the protective exit orders tied to open positions on this TWS client.
 * GetWorkingProtectionOrders scans tracked broker orders for one contract id and the current
 * account, resolves the position each order belongs to, and turns the ones it keeps into
 * LiveBrokerProtectionOrder values. FindOwnExitOrdersAsync narrows a caller's order ids down to
 * exit orders this client owns. Both amend entry points pass into one private method that builds
 * an AmendRequest and runs it through BrokerSubmissionGuard. ValidateBracketPrices checks stop and
 * target prices against the trade side and an optional reference price.
 */
using WELVORO.Core.LiveBroker;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
    {
        public IReadOnlyList<LiveBrokerProtectionOrder> GetWorkingProtectionOrders(long symbolId)
        {
            List<LiveBrokerProtectionOrder> orders = new();
            // Candidates come from the keys of cancelledOrderIds, and each must also have an entry
            // in brokerOrdersById, match the contract and AccountCode, pass IsCancelledOrderStatus
            // and not carry one excluded status.
            foreach (long id in cancelledOrderIds.Keys)
            {
                TrackedOrder order;
                if (!brokerOrdersById.TryGetValue(id, out order)) continue;
                if (order.Conid != symbolId || order.Account != AccountCode) continue;
                if (!IsCancelledOrderStatus(order.Status) || order.Status == Resources.Messages.hU()) continue;

                // The owning position is resolved in this order: a close-to-entry link in
                // orderLinkStore, then the order's ParentId, then a pending record for the order.
                // An order that resolves to zero is skipped.
                long positionId = 0L;
                if (orderLinkStore.TryGetEntryIdForClose(order.Id, out long entryId))
                {
                    positionId = entryId;
                }
                else if (order.ParentId > 0)
                {
                    positionId = order.ParentId;
                }
                else
                {
                    OrderRecord? childOwner = null;
                    // pendingOrders is keyed by int, so only orders that were placed under the
                    // configured TWS client id and whose id fits in an int can be looked up there.
                    bool owned = order.ClientId == configuration.TwsClientId && order.Id <= int.MaxValue &&
                                 pendingOrders.TryGetValue((int)order.Id, out childOwner);
                    if (owned && (childOwner!.Role == Resources.Messages.CU() || childOwner.Role == Resources.Messages.CV()))
                        positionId = childOwner.FamilyId;
                }
                if (positionId <= 0L) continue;

                // A child of a parent order is skipped while the parent is an unresolved pending
                // record with one particular mutation, or while the parent counts as unfilled.
                if (order.ParentId > 0)
                {
                    bool parentMutating = order.ParentId <= int.MaxValue &&
                                          pendingOrders.TryGetValue(order.ParentId, out var parentOwner) &&
                                          parentOwner.Unresolved &&
                                          parentOwner.Mutation == Resources.Messages.hm();
                    bool parentUnfilled = false;
                    if (brokerOrdersById.TryGetValue(order.ParentId, out var parent))
                    {
                        decimal parentFilled = order.ParentId <= int.MaxValue ? GetFilledAmount(order.ParentId) : parent.Filled;
                        // A terminal parent counts as unfilled when any of its quantity is left
                        // unfilled: quantity 10 with 10 filled is kept, but 7 filled is skipped. A
                        // parent that is not terminal counts as unfilled only when nothing has
                        // filled yet.
                        parentUnfilled = IsTerminalOrderStatus(parent.Status) ? parentFilled < parent.Quantity : parentFilled <= decimal.Zero;
                    }
                    if (parentMutating | parentUnfilled) continue;
                }

                // Overfills are clamped to zero, so only orders with quantity still open are
                // reported.
                decimal remaining = Math.Max(0m, order.Quantity - order.Filled);
                if (remaining <= 0) continue;

                string? label;
                // The label comes from the link store first and otherwise from the position's
                // pending record. It can stay null, and IsAlgorithmOrderLabel receives it as it
                // is.
                if (orderLinkStore.TryGetLink(positionId, out var link))
                    label = link.Label;
                else if (positionId <= int.MaxValue)
                    label = pendingOrders.TryGetValue((int)positionId, out var positionOwner) ? positionOwner?.Label : null;
                else
                    label = null;

                orders.Add(new LiveBrokerProtectionOrder(
                    order.Id, symbolId, order.Side == Resources.Messages.eA(),
                    ToExactLong(remaining, 1000000000L), order.Stop.HasValue ? (decimal)order.Stop.Value : null,
                    order.Limit.HasValue ? (decimal)order.Limit.Value : null,
                    positionId, BrokerOrderLabelRules.IsAlgorithmOrderLabel(label)));
            }
            // Results are sorted by descending order id and returned as an array.
            return orders.OrderByDescending(o => o.OrderId).ToArray();
        }

        public Task<IReadOnlyCollection<long>> FindOwnExitOrdersAsync(
            long symbolId, IReadOnlyList<long> orderIds, CancellationToken cancellationToken = default)
        {
            // Arguments are validated before the empty-list shortcut, so a bad symbol id throws
            // even when orderIds is empty.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(symbolId);
            ArgumentNullException.ThrowIfNull(orderIds);
            if (orderIds.Count == 0) return Task.FromResult<IReadOnlyCollection<long>>(Array.Empty<long>());
            // State is loaded before the link store and pendingOrders are read, but not for an
            // empty list, which returns at once.
            LoadState();

            // The HashSet merges ids found through the link store with ids found through pending
            // records, so an id is listed once even if both sources match it.
            HashSet<long> resolved = orderLinkStore.GetMatchingCloseOrderIds(symbolId, orderIds).ToHashSet();
            foreach (long childId in orderIds)
            {
                // Ids that are not positive or that overflow int cannot be pendingOrders keys and
                // are passed over here. They can still appear if the link store matched them.
                if (childId <= 0 || childId > int.MaxValue) continue;
                if (!pendingOrders.TryGetValue((int)childId, out OrderRecord child)) continue;
                bool ownedBySymbol = child.Conid == symbolId;
                bool isAnyOwnedChildOrder = child.CloseOnly || child.Role == Resources.Messages.CU() ||
                                            child.Role == Resources.Messages.CV();
                if (ownedBySymbol && isAnyOwnedChildOrder) resolved.Add(childId);
            }
            return Task.FromResult<IReadOnlyCollection<long>>(resolved.ToArray());
        }

        private static void ValidateBracketPrices(ContractDetails contract, ProtoOATradeSide side,
            decimal? stopLoss, decimal? takeProfit, decimal? referencePrice)
        {
            // Each price that is given must be positive and aligned to the contract's price
            // increment.
            foreach (decimal? price in new[] { stopLoss, takeProfit }.Where(p => p.HasValue))
            {
                if (price <= decimal.Zero || !contract.Price.IsAligned(price.Value))
                    throw new ArgumentException(Resources.Messages.IM());
            }

            // For a buy, the stop must lie below the target. For a sell, it must lie above. For
            // example, a buy with a stop of 95 and a target of 110 passes.
            if (stopLoss.HasValue && takeProfit.HasValue)
            {
                bool crossed = side == ProtoOATradeSide.Buy
                    ? stopLoss >= takeProfit
                    : stopLoss <= takeProfit;
                if (crossed)
                    throw new ArgumentException(Resources.Messages.Ft());
            }

            if (referencePrice.HasValue)
            {
                // Lifted comparisons with a null operand are false, so a missing stop or target
                // never trips this check. For a buy at reference 100, a stop of 95 and a target of
                // 110 pass, but a stop of 100 fails.
                bool wrongSide = side == ProtoOATradeSide.Buy
                    ? stopLoss >= referencePrice || takeProfit <= referencePrice
                    : stopLoss <= referencePrice || takeProfit >= referencePrice;
                if (wrongSide)
                    throw new ArgumentException(Resources.Messages.FU());
            }
        }

        public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
            long positionId, double? stopLoss = null, double? takeProfit = null,
            bool clearStopLoss = false, bool clearTakeProfit = false,
            CancellationToken cancellationToken = default) => SubmitAmendPositionProtection(positionId, null, stopLoss, takeProfit,
                clearStopLoss, clearTakeProfit, cancellationToken, null, null);

        public Task<ProtoOAExecutionEvent> AmendOwnedPositionProtectionAsync(
            long positionId, IReadOnlyList<long> entryOrderIds, double? stopLoss = null,
            double? takeProfit = null, bool clearStopLoss = false, bool clearTakeProfit = false,
            CancellationToken cancellationToken = default, long? holderVolume = null,
            IReadOnlyList<LiveBrokerOwnedEntry>? entries = null)
        {
            ArgumentNullException.ThrowIfNull(entryOrderIds);
            // An empty list or any non-positive id is rejected before anything is sent, and the
            // exception is marked as not submitted.
            if (entryOrderIds.Count == 0 || entryOrderIds.Any(id => id <= 0))
                throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException(Resources.Messages.FW()));
            return SubmitAmendPositionProtection(positionId, entryOrderIds, stopLoss, takeProfit, clearStopLoss, clearTakeProfit, cancellationToken, holderVolume, entries);
        }

        private Task<ProtoOAExecutionEvent> SubmitAmendPositionProtection(long positionId, IReadOnlyList<long>? entryOrderIds,
            double? stopLoss, double? takeProfit, bool clearStopLoss, bool clearTakeProfit,
            CancellationToken cancellationToken, long? holderVolume = null,
            IReadOnlyList<LiveBrokerOwnedEntry>? entries = null)
        {
            // The arguments are copied onto the AmendRequest fields exactly as assigned below. The
            // request's RunOwnedEntriesAsync is then run through BrokerSubmissionGuard.RunAsync
            // with false as its second argument.
            AmendRequest request = new AmendRequest();
            request.Client = this;
            request.UseLimit = clearStopLoss;
            request.LimitPrice = stopLoss;
            request.UseStop = clearTakeProfit;
            request.StopPrice = takeProfit;
            request.CancelToken = cancellationToken;
            request.PositionId = positionId;
            request.OrderIds = entryOrderIds;
            request.Entries = entries;
            request.ParentOrderId = holderVolume;
            return BrokerSubmissionGuard.RunAsync<ProtoOAExecutionEvent>(request.RunOwnedEntriesAsync, false);
        }
    }
}
