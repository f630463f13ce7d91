/*
 * Turns broker order updates into tracked order records and execution events. ReconcileOrder
 * adopts an unknown order only when the link store ties it to an entry, a close or a follow-up and
 * its reference carries the owned prefix. It then schedules reductions of linked follow-ups and
 * decides whether the record is resolved. ReportExecution converts each update into an execution
 * event, completes any waiting caller and raises the event only when the order snapshot changed.
 * TryAcquireClaim emits a fill event per execution id, with compare-and-set states in claimStates
 * deciding whether a repeat call may emit again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient :
    ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    IDisposable,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate,
    ILiveBrokerTradePrintStream
{
    /// <summary>
    /// Adopts and refreshes the pendingOrders record for one broker order; orders from another
    /// client id or account are left untouched.
    /// </summary>
    private void ReconcileOrder(TrackedOrder order)
    {
        CloseOrderFilter filter = new CloseOrderFilter();
        filter.OrderRecord = order;

        if (order.ClientId != configuration.TwsClientId)
        {
            return;
        }

        if (order.Account != AccountCode)
        {
            return;
        }

        // An order not yet in pendingOrders is adopted only if it is a close linked to an entry,
        // an entry with its own link, or a close order matching a follow-up on the same contract,
        // checked in that order.
        if (!pendingOrders.TryGetValue(
            order.NativeId,
            out OrderRecord? record))
        {
            bool isClose =
                orderLinkStore.TryGetEntryIdForClose(
                    order.NativeId,
                    out long entryOrderId);

            OrderBracket? entryLink = null;

            bool isEntry =
                !isClose &&
                orderLinkStore.TryGetLink(
                    order.NativeId,
                    out entryLink);

            bool isFollowUp =
                !isClose &&
                !isEntry &&
                orderLinkStore
                    .GetFollowUpsByConid(order.Conid)
                    .Any(filter.MatchesCloseOrder);

            if (!(isClose | isEntry | isFollowUp))
            {
                return;
            }

            // Even a linked order is ignored unless its reference begins with the owned prefix, so
            // no record is created for it.
            if (!order.Reference.StartsWith(
                Resources.Messages.OwnedReferencePrefix(),
                StringComparison.Ordinal))
            {
                return;
            }

            OrderBracket? link;

            if (isClose)
            {
                link = orderLinkStore.TryGetLink(
                    entryOrderId,
                    out OrderBracket? entryBracket)
                    ? entryBracket
                    : null;
            }
            else
            {
                link = isEntry
                    ? entryLink
                    : null;
            }

            string role;

            if (isClose)
            {
                // A close order counts as a stop loss when its type contains either protective
                // marker, case-insensitively; any other close order counts as a take profit.
                role =
                    order.Type.Contains(
                        Resources.Messages.ProtectiveTypeMarker(),
                        StringComparison.OrdinalIgnoreCase) ||
                    order.Type.Contains(
                        Resources.Messages.ProtectiveTypeMarker2(),
                        StringComparison.OrdinalIgnoreCase)
                        ? Resources.Messages.StopLossRole()
                        : Resources.Messages.TakeProfitRole();
            }
            else
            {
                role = isFollowUp
                    ? Resources.Messages.CloseRole()
                    : Resources.Messages.EntryRole();
            }

            // The linked entry id is the entry's id for a close, the order's own id for an entry,
            // and 0 for a follow-up; an empty OCA group is stored as null.
            record = new OrderRecord(
                order.NativeId,
                order.Conid,
                order.Reference,
                link?.Label,
                link?.Comment,
                MapOrderType(order),
                order.Updated,
                false,
                DateTime.UtcNow.Ticks,
                Resources.Messages.NoMutation(),
                order.Limit,
                order.Stop,
                order.Side,
                order.Quantity,
                false,
                isClose
                    ? (int)entryOrderId
                    : isEntry
                        ? order.NativeId
                        : 0,
                order.ParentId,
                role,
                order.OcaGroup,
                order.Transmit,
                isClose | isFollowUp,
                string.IsNullOrEmpty(order.OcaGroup)
                    ? null
                    : order.OcaGroup,
                order.OutsideRth);

            pendingOrders[order.NativeId] = record;
        }

        // A record whose reference or contract no longer matches the update stops reconciliation
        // here, leaving the stored record unchanged.
        if (record.Reference != order.Reference)
        {
            return;
        }

        if (record.Conid != order.Conid)
        {
            return;
        }

        // Follow-up reduction is allowed only for live orders; in the fill-gated status it also
        // needs a filled amount above zero.
        bool mayReduceFollowUps =
            !IsTerminalOrderStatus(order.Status) &&
            (order.Status != Resources.Messages.FillGatedStatus() ||
             GetFilledAmount(order.NativeId) > 0m);

        if (mayReduceFollowUps &&
            !cancelledOrderIds2.ContainsKey(order.NativeId) &&
            orderLinkStore
                .GetFollowUpsByConid(order.Conid)
                .Any(filter.IsCloseOrderOf))
        {
            ScheduleReduction(order.NativeId);
        }

        // When a close order has any fill, every non-cancelled follow-up on the contract whose
        // entries include this close's entry order is scheduled for reduction; the out parameter
        // stores that entry id on the filter.
        if (order.Filled > 0m &&
            orderLinkStore.TryGetEntryIdForClose(
                order.NativeId,
                out filter.EntryOrderId))
        {
            CloseOrder[] followUps =
                orderLinkStore.GetFollowUpsByConid(order.Conid);

            for (int index = 0; index < followUps.Length; index++)
            {
                CloseOrder followUp = followUps[index];

                if (cancelledOrderIds2.ContainsKey(
                    (int)followUp.CloseOrderId))
                {
                    continue;
                }

                // The predicate is created once and reused for all follow-ups in the loop.
                filter.EntryPredicate ??= filter.MatchesEntryOrderId;

                if (followUp.Entries.Any(filter.EntryPredicate))
                {
                    ScheduleReduction((int)followUp.CloseOrderId);
                }
            }
        }

        ProtoOAOrderType orderType =
            MapOrderType(order);

        // Type, quantity or outside-hours changes are only logged; a zero broker quantity is not
        // treated as a change.
        if (record.Type != orderType ||
            (order.Quantity > 0m &&
             record.Quantity != order.Quantity) ||
            record.OutsideRth != order.OutsideRth)
        {
            logger?.LogWarning(
                Resources.Messages.OrderChangedWarning(),
                order.NativeId,
                record.Type,
                order.Type,
                record.Quantity,
                order.Quantity,
                record.OutsideRth,
                order.OutsideRth);
        }

        // An unresolved record becomes resolved according to its pending mutation: after a cancel,
        // only while the order is still live; after an amend, while live or when cancelled with
        // exactly the expected limit and stop; otherwise, while live or once cancelled.
        bool participates = !record.Unresolved;

        if (!participates)
        {
            string mutation = record.Mutation;

            if (mutation == Resources.Messages.CancelMutation())
            {
                participates =
                    !IsTerminalOrderStatus(order.Status);
            }
            else if (mutation == Resources.Messages.AmendMutation())
            {
                participates =
                    !IsTerminalOrderStatus(order.Status) ||
                    (IsCancelledOrderStatus(order.Status) &&
                     order.Limit == record.ExpectedLimit &&
                     order.Stop == record.ExpectedStop);
            }
            else
            {
                participates =
                    IsCancelledOrderStatus(order.Status) ||
                    !IsTerminalOrderStatus(order.Status);
            }
        }

        // The stored record is replaced with a modified copy rather than edited in place.
        // A zero quantity or an empty OCA group from the broker keeps the previous value.
        OrderRecord updatedRecord = record with
        {
            Type = orderType,
            Quantity = order.Quantity > 0m
                ? order.Quantity
                : record.Quantity,
            OutsideRth = order.OutsideRth,
            BrokerOcaGroup = !string.IsNullOrEmpty(order.OcaGroup)
                ? order.OcaGroup
                : record.BrokerOcaGroup,
            Unresolved = !participates,
            Updated = DateTime.UtcNow.Ticks
        };

        pendingOrders[order.NativeId] = updatedRecord;

        // Only a resolved record clears the in-flight entry for this order id.
        if (participates)
        {
            orderLinkStore.RemoveInFlightByNativeOrderId(order.NativeId);
        }
    }

    /// <summary>
    /// Copies the fields used for change detection; prices the order lacks become null and a
    /// missing label or comment becomes an empty string.
    /// </summary>
    private static OrderSnapshot BuildSnapshot(
        TrackedOrder order,
        ProtoOAOrder protoOrder)
    {
        return new OrderSnapshot(
            order.Status,
            protoOrder.OrderStatus,
            protoOrder.OrderType,
            protoOrder.TradeData.TradeSide,
            protoOrder.TradeData.Volume,
            protoOrder.ExecutedVolume,
            protoOrder.HasLimitPrice
                ? protoOrder.LimitPrice
                : default(double?),
            protoOrder.HasStopPrice
                ? protoOrder.StopPrice
                : default(double?),
            protoOrder.HasExecutionPrice
                ? protoOrder.ExecutionPrice
                : default(double?),
            protoOrder.HasStopLoss
                ? protoOrder.StopLoss
                : default(double?),
            protoOrder.HasTakeProfit
                ? protoOrder.TakeProfit
                : default(double?),
            protoOrder.ClosingOrder,
            protoOrder.TradeData.Label ?? string.Empty,
            protoOrder.TradeData.Comment ?? string.Empty,
            order.ParentId,
            order.OcaGroup);
    }

    /// <summary>
    /// Publishes one broker order update as an execution event and wakes any caller waiting on this
    /// order id.
    /// </summary>
    private void ReportExecution(TrackedOrder order)
    {
        // Terminal orders are marked in cancelledOrderIds and any other status removes the mark,
        // so an order that becomes live again is unmarked.
        if (IsTerminalOrderStatus(order.Status))
        {
            cancelledOrderIds[order.Id] = 0;
        }
        else
        {
            cancelledOrderIds.TryRemove(
                order.Id,
                out _);
        }

        ProtoOAOrder builtOrder = BuildOrder(order);

        ProtoOAExecutionType executionType;

        // Only filled, rejected and cancelled statuses get their own execution type; every other
        // status is reported as accepted.
        switch (builtOrder.OrderStatus)
        {
            case ProtoOAOrderStatus.OrderStatusFilled:
                executionType = ProtoOAExecutionType.OrderFilled;
                break;
            case ProtoOAOrderStatus.OrderStatusRejected:
                executionType = ProtoOAExecutionType.OrderRejected;
                break;
            case ProtoOAOrderStatus.OrderStatusCancelled:
                executionType = ProtoOAExecutionType.OrderCancelled;
                break;
            default:
                executionType = ProtoOAExecutionType.OrderAccepted;
                break;
        }

        ProtoOAExecutionEvent executionEvent =
            new ProtoOAExecutionEvent
            {
                ExecutionType = executionType,
                Order = builtOrder
            };

        // The waiter is completed only for this client's resolved orders, and the id bound check
        // keeps the int cast from wrapping; this happens before the duplicate check, so a repeated
        // update still completes a waiter.
        if (order.ClientId == configuration.TwsClientId &&
            order.Id <= int.MaxValue &&
            pendingOrders.TryGetValue(
                order.NativeId,
                out OrderRecord? record) &&
            !record.Unresolved &&
            pendingExecutions.TryGetValue(
                (int)order.Id,
                out TaskCompletionSource<ProtoOAExecutionEvent>? waiter))
        {
            waiter?.TrySetResult(executionEvent);
        }

        OrderSnapshot snapshot =
            BuildSnapshot(order, builtOrder);

        // Under the lock, an update whose snapshot equals the stored one returns early, so
        // handlers see an event only when a compared field changed.
        lock (snapshotLock)
        {
            if (snapshotsById.TryGetValue(
                    order.Id,
                    out OrderSnapshot previous) &&
                previous == snapshot)
            {
                return;
            }

            snapshotsById[order.Id] = snapshot;
        }

        executionEventHandler?.Invoke(
            this,
            executionEvent);
    }

    /// <summary>
    /// Emits a fill event for a known execution id at most once per claim state; returns false when
    /// the execution is unknown or the claim fails.
    /// </summary>
    private bool TryAcquireClaim(
        string execId,
        bool reclaimReleased = false,
        bool reclaimExpired = false)
    {
        if (!contractsBySymbol.TryGetValue(
            execId,
            out ExecutionRecord? execution))
        {
            return false;
        }

        CommissionRecord? commission;

        lock (cacheLock)
        {
            claimSlots.TryGetValue(
                execId,
                out commission);

            // The claim state is 1 when a commission record exists for the execution and 0
            // otherwise.
            byte claimState =
                (byte)(commission != null ? 1 : 0);

            // A first claim adds the state. With the flags set, a stored 2 or 3 may be replaced. A
            // stored 0 becomes 1 once a commission exists. For example, a call without commission
            // stores 0 and emits; a later call with commission updates 0 to 1 and emits again; a
            // third call finds 1, not 0, and returns false.
            bool claimed =
                claimStates.TryAdd(execId, claimState) ||
                (reclaimReleased &&
                 claimStates.TryUpdate(execId, claimState, 2)) ||
                (reclaimExpired &&
                 claimStates.TryUpdate(execId, claimState, 3)) ||
                (claimState == 1 &&
                 claimStates.TryUpdate(execId, 1, 0));

            if (!claimed)
            {
                return false;
            }
        }

        // The event is built and raised outside cacheLock; its deal carries the commission read
        // under the lock, which is null when none was recorded.
        ProtoOAExecutionEvent filledEvent =
            new ProtoOAExecutionEvent
            {
                ExecutionType = ProtoOAExecutionType.OrderFilled,
                Deal = BuildDeal(execution, commission)
            };

        // The order is attached only when the execution's order id is in brokerOrdersById;
        // otherwise the event carries just the deal.
        if (brokerOrdersById.TryGetValue(
            execution.OrderId,
            out TrackedOrder? trackedOrder))
        {
            filledEvent.Order = BuildOrder(trackedOrder);
        }

        executionEventHandler?.Invoke(
            this,
            filledEvent);

        return true;
    }
}
