/*
 * Reduces owned positions and amends their protection by routing each request through
 * BrokerSubmissionGuard, and folds a broker order-replacement event into local tracking state. The
 * public reduce overloads all funnel into one plan-based call. ApplyOrderEvent updates the order
 * index, the pending protection map and the tracked-order table. It marks the replaced order
 * cancelled and reconciles the replacement while holding stateLock and then syncRoot. Replaced and
 * accepted execution events are queued only when a replacement trigger status is seen, and the
 * queue is drained after both locks are released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Builds an exit plan from bare arguments; the plan fields this overload has no argument for
    /// are passed as null or 0L.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(
        long symbolId,
        ProtoOATradeSide closingSide,
        long volume,
        IReadOnlyList<long> entryOrderIds,
        string? label = null,
        string? comment = null,
        CancellationToken cancellationToken = default)
    {
        // Each entry id is paired with 0L. A null entryOrderIds throws ArgumentNullException from
        // Select before anything is submitted, and an empty list yields an empty entry array.
        return ReduceOwnedPositionAsync(new LiveBrokerOwnedExitPlan<ProtoOATradeSide>(
            symbolId,
            closingSide,
            volume,
            null,
            0L,
            entryOrderIds.Select(static id => new LiveBrokerOwnedEntry(id, 0L)).ToArray(),
            label,
            comment,
            null), cancellationToken);
    }

    public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(
        LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan,
        CancellationToken cancellationToken = default)
    {
        // Passes null for enableExtendedHours, so RunOwnedExitPlanAsync receives no explicit
        // extended-hours choice.
        return ReduceOwnedPositionAsync(plan, null, cancellationToken);
    }

    public Task<ProtoOAExecutionEvent> ReduceOwnedPositionAsync(
        LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan,
        bool? enableExtendedHours,
        CancellationToken cancellationToken = default)
    {
        // The guard hands its submit delegate to the plan runner. The second argument is true here
        // and in SubmitReduceOwnedPosition, while both amendment paths pass false.
        return BrokerSubmissionGuard.RunAsync(guardedSubmit =>
            RunOwnedExitPlanAsync(plan, enableExtendedHours, cancellationToken, guardedSubmit), true);
    }

    public Task<ProtoOAExecutionEvent> AmendOwnedPositionProtectionAsync(
        long positionId,
        IReadOnlyList<long> entryOrderIds,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default,
        long? holderVolume = null,
        IReadOnlyList<LiveBrokerOwnedEntry>? entries = null)
    {
        // Forwards every protection argument unchanged, together with the guard's amendment
        // delegate, to RunOwnedEntryAsync.
        return BrokerSubmissionGuard.RunAsync(guardedAmendment =>
            RunOwnedEntryAsync(
                positionId,
                entryOrderIds,
                stopLoss,
                takeProfit,
                clearStopLoss,
                clearTakeProfit,
                cancellationToken,
                holderVolume,
                entries,
                guardedAmendment), false);
    }

    private Task<ProtoOAExecutionEvent> SubmitReduceOwnedPosition(
        long orderId,
        long? entryOrderId,
        bool? hasProtectionOverride,
        CancellationToken cancellationToken,
        ProtoOATradeSide? side = null)
    {
        // Closes by market order under the same guard flag as the public reduce path; side stays
        // null unless a caller supplies one.
        return BrokerSubmissionGuard.RunAsync(guardedSubmit =>
            ClosePositionWithMarketOrderAsync(orderId, entryOrderId, hasProtectionOverride, side, cancellationToken, guardedSubmit), true);
    }

    private Task<ProtoOAExecutionEvent> SubmitAmendProtection(
        long positionId,
        double? stopLoss,
        double? takeProfit,
        bool skipStopLoss,
        bool skipTakeProfit,
        CancellationToken cancellationToken)
    {
        // Same guard call as the public amendment path, but it targets a single position with
        // explicit skip flags instead of owned entry ids.
        return BrokerSubmissionGuard.RunAsync(guardedAmendment =>
            AmendProtectionAsync(positionId, stopLoss, takeProfit, skipStopLoss, skipTakeProfit, cancellationToken, guardedAmendment), false);
    }

    private void ApplyOrderEvent(OrderDetails replacedOrder, OrderSnapshot replacement)
    {
        // The replacement's broker id is hashed into the numeric key shared by alpacaOrderIds,
        // orderIndex and pendingOrders. Storing the mapping first lets later lookups recover the
        // broker id from that key.
        var replacementId = HashOrderId(replacement.AlpacaOrderId);
        var symbolId = ResolveSymbolId(replacement.Symbol);
        alpacaOrderIds[replacementId] = replacement.AlpacaOrderId;

        // When the index cannot rewrite the replaced order in place, the replacement is recorded
        // as a new protection order. Its group key comes from the replaced record's OCO key, then
        // that record's parent, and otherwise from the replacement's own parent.
        if (!orderIndex.ReplaceOrder(replacedOrder.OrderId, replacementId, replacement.AlpacaOrderId, replacement.ParentAlpacaOrderId))
        {
            var groupKey = orderIndex.TryGetOrder(replacedOrder.OrderId, out var replacedRecord)
                ? replacedRecord.OcoGroupKey ?? replacedRecord.ParentAlpacaOrderId
                : replacement.ParentAlpacaOrderId;
            orderIndex.RecordProtectionOrder(
                replacementId,
                replacement.AlpacaOrderId,
                symbolId,
                replacement.Symbol,
                replacement.ParentAlpacaOrderId,
                groupKey,
                string.Concat(Resources.Messages.ProtectionLabelPrefix(), replacement.Symbol),
                string.Concat(Resources.Messages.ProtectionCommentPrefix(), replacement.Symbol));
        }

        // Protection state is chosen in three tiers: copy the replaced order's pending state, else
        // take label and comment from its entry, else fall back to the replacement's client order
        // id with no comment.
        ProtectionState protection;
        if (pendingOrders.TryGetValue(replacedOrder.OrderId, out var existingProtection))
        {
            protection = existingProtection with
            {
                SymbolId = symbolId,
                Side = replacement.Side,
                CapturedAtUtc = replacement.UpdatedAtUtc,
                IsClosingOrder = true,
                IsProtectiveOrder = true
            };
        }
        else if (replacedOrder.EntryOrderId > 0 && orderIndex.TryGetEntry(replacedOrder.EntryOrderId, out var entry))
        {
            protection = new ProtectionState(entry.Label, entry.Comment, symbolId, replacement.Side, replacement.UpdatedAtUtc, true, true, 0L);
        }
        else
        {
            protection = new ProtectionState(replacement.ClientOrderId, null, symbolId, replacement.Side, replacement.UpdatedAtUtc, true, true, 0L);
        }

        // Stored under the replacement id; the entry for the replaced id is left in pendingOrders.
        pendingOrders[replacementId] = protection;

        // True only when the replaced order's OCO group key equals its own broker id, compared
        // case-insensitively; the replaced snapshot then gets the grouped order class.
        var isGroupReplacement = orderIndex.TryGetOrder(replacedOrder.OrderId, out var replacedLink)
            && !string.IsNullOrWhiteSpace(replacedLink.OcoGroupKey)
            && string.Equals(replacedLink.OcoGroupKey, replacedOrder.AlpacaOrderId, StringComparison.OrdinalIgnoreCase);

        var parentAlpacaOrderId = replacement.ParentAlpacaOrderId;
        // A blank parent on the replacement is filled from the replaced order's index record, if
        // one is found.
        if (string.IsNullOrWhiteSpace(parentAlpacaOrderId) && orderIndex.TryGetOrder(replacedOrder.OrderId, out var replacedParent))
            parentAlpacaOrderId = replacedParent.ParentAlpacaOrderId;

        // Keeps any ReplacesAlpacaOrderId the broker sent; otherwise it points the replacement
        // back at the replaced broker id.
        var linkedReplacement = replacement with
        {
            ParentAlpacaOrderId = parentAlpacaOrderId,
            ReplacesAlpacaOrderId = string.IsNullOrWhiteSpace(replacement.ReplacesAlpacaOrderId)
                ? replacedOrder.AlpacaOrderId
                : replacement.ReplacesAlpacaOrderId
        };
        var changed = false;
        OrderSnapshot reconciled;

        // Both locks are held together and taken in this order, so any other path that needs both
        // should acquire them the same way.
        lock (stateLock)
        {
            lock (syncRoot)
            {
                string? previousStatus = null;
                var wasFinished = false;
                OrderSnapshot? replacedSnapshot = null;
                TrackedOrder? replacedTracked = null;

                // A tracked order that is already finished is left untouched, and replacedSnapshot
                // stays null, so no replaced event can be emitted for it.
                if (trackedOrders.TryGetValue(replacedOrder.OrderId, out var tracked))
                {
                    previousStatus = tracked.Snapshot.RawStatus;
                    wasFinished = IsOrderFinished(tracked.Snapshot);
                    if (!wasFinished)
                    {
                        replacedSnapshot = tracked.Snapshot with
                        {
                            OrderStatus = ProtoOAOrderStatus.OrderStatusCancelled,
                            RawStatus = Resources.Messages.ReplacedStatus(),
                            ReplacedByAlpacaOrderId = replacement.AlpacaOrderId,
                            OrderClass = isGroupReplacement
                                ? Resources.Messages.GroupedOrderClass()
                                : tracked.Snapshot.OrderClass ?? replacement.OrderClass
                        };
                        // Stamping the current stream generation and setting
                        // PreserveAcrossHealthyReconcile keep this cancelled snapshot in place
                        // during a later healthy reconcile.
                        tracked.Snapshot = replacedSnapshot;
                        tracked.LastStreamGeneration = streamGeneration;
                        tracked.PreserveAcrossHealthyReconcile = true;
                        // checked makes a revision overflow throw instead of wrapping to a
                        // negative value.
                        orderRevision = checked(orderRevision + 1L);
                        PruneRecentOrders(replacedOrder.OrderId, tracked.Snapshot.SubmittedAtUtc);
                        replacedTracked = tracked;
                    }
                }
                else
                {
                    // The replaced order was never tracked, so a cancelled snapshot is synthesized
                    // under its broker id, mostly from the replacement's fields. In this branch
                    // previousStatus stays null, so only the replacement's own status can trigger
                    // events.
                    var orderClass = isGroupReplacement ? Resources.Messages.GroupedOrderClass() : replacement.OrderClass;
                    replacedSnapshot = new OrderSnapshot(
                        replacedOrder.AlpacaOrderId,
                        replacement.Symbol,
                        replacement.Quantity,
                        0m,
                        replacement.Side,
                        replacement.OrderType,
                        ProtoOAOrderStatus.OrderStatusCancelled,
                        replacement.LimitPrice,
                        replacement.StopPrice,
                        null,
                        replacement.SubmittedAtUtc,
                        replacement.UpdatedAtUtc,
                        null,
                        replacement.ClientOrderId,
                        false,
                        null,
                        replacement.AlpacaOrderId,
                        orderClass,
                        null,
                        null,
                        Resources.Messages.ReplacedStatus(),
                        replacement.RawOrderType,
                        false);
                    replacedTracked = new TrackedOrder(replacedSnapshot, 0m)
                    {
                        LastStreamGeneration = streamGeneration,
                        PreserveAcrossHealthyReconcile = true
                    };
                    trackedOrders[replacedOrder.OrderId] = replacedTracked;
                    orderRevision = checked(orderRevision + 1L);
                    PruneRecentOrders(replacedOrder.OrderId, replacedSnapshot.SubmittedAtUtc);
                }

                // Triggered when either the previous status or the replacement's raw status equals
                // the trigger status, ignoring case. For example, an untracked order whose
                // replacement arrives with that status still triggers.
                var replacementTriggered =
                    string.Equals(previousStatus, Resources.Messages.ReplacementTriggerStatus(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(linkedReplacement.RawStatus, Resources.Messages.ReplacementTriggerStatus(), StringComparison.OrdinalIgnoreCase);

                // A replaced event is queued only for an order that was still live. Position is
                // cleared because the event describes an order change, not a position.
                if (replacementTriggered && !wasFinished && replacedSnapshot != null && replacedTracked != null)
                {
                    replacedTracked.LastEventName = Resources.Messages.ReplacedStatus();
                    var replacedEvent = ToExecutionEvent(replacedSnapshot, null, default);
                    replacedEvent.ExecutionType = ProtoOAExecutionType.OrderReplaced;
                    replacedEvent.Position = null;
                    EnqueueExecution(replacedEvent);
                    changed = true;
                }

                // The replacement is reconciled as an ordinary tracked order. An accepted event
                // follows only if reconciliation changed something and the replacement is not
                // finished.
                reconciled = ReconcileTrackedOrder(linkedReplacement, out var reconciledChanged, false);
                if (replacementTriggered && reconciledChanged && !IsOrderFinished(reconciled))
                {
                    var acceptedEvent = ToExecutionEvent(reconciled, null, default);
                    acceptedEvent.ExecutionType = ProtoOAExecutionType.OrderAccepted;
                    acceptedEvent.Position = null;
                    EnqueueExecution(acceptedEvent);
                    changed = true;
                }
            }
        }

        var reconciledId = HashOrderId(reconciled.AlpacaOrderId);
        // Fills reach the index only outside crypto mode and only when something filled or the
        // order finished. For example, an open order with 0 filled is skipped.
        if (!UseCrypto && (reconciled.FilledQuantity > 0m || IsOrderFinished(reconciled)))
            orderIndex.ApplyFill(reconciledId, reconciled.FilledQuantity, IsOrderFinished(reconciled));

        // Each child leg is resolved separately; the returned snapshots are discarded.
        if (linkedReplacement.Legs != null)
        {
            foreach (var leg in linkedReplacement.Legs)
                ResolveOrderSnapshot(leg, out _, false);
        }

        // Draining happens only if this call queued events, and only after both locks are
        // released.
        if (changed)
            DrainExecutions();
    }
}
