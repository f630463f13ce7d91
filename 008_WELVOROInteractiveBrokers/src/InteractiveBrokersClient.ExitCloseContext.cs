/*
 * Handles one exit close for a position plan. WaitForExitAsync registers a pending close record
 * under a new client order id, places the closing market order, then binds that record to the
 * returned OrderKey and caches the request. StartExitAsync, ProcessExitAsync and
 * EndWithoutFillAsync all read OrderKey. StartExitAsync re-notifies touched protection entries
 * with the executed volume left after OppositeVolume. ProcessExitAsync and EndWithoutFillAsync
 * each drop the follow-up link, find the matching position and pass an execution event to
 * ProcessExecution.
 */
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Trading;

namespace WELVORO.InteractiveBrokers;
public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private sealed partial class ExitCloseContext
    {
        public async Task StartExitAsync(CancellationToken cancellationToken)
        {
            // Takes the larger of the client's recorded executed volume for OrderKey and the
            // existing order's own executed volume, which counts as 0 when there is no existing
            // order.
            long volume = Math.Max(PlanMatcher.Client.GetExecutedVolume(OrderKey), ExistingOrder?.ExecutedVolume ?? 0L);
            // A filled order with no executed volume recorded anywhere is counted as filled at
            // CloseVolume, the volume the exit order is placed with.
            if (volume <= 0L && ExistingOrder?.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled)
            {
                volume = CloseVolume;
            }
            // Clamped at zero: for example, volume 5 and OppositeVolume 3 leave 2, while volume 2
            // and OppositeVolume 3 leave 0 and skip the re-notify.
            long remaining = Math.Max(0L, volume - OppositeVolume);
            // Re-notifying needs both a positive remainder and at least one protection entry.
            if (remaining > 0L && Entries.Length != 0)
            {
                await PlanMatcher.Client.RenotifyTouchedProtectionAsync(
                    Entries,
                    PlanMatcher.Context,
                    cancellationToken,
                    OrderKey,
                    ClosingVolumeOverride,
                    RemainingVolume,
                    remaining,
                    PlanMatcher.Plan.ClosingSide).ConfigureAwait(false);
            }
        }

        public async Task<ProtoOAExecutionEvent> ProcessExitAsync(CancellationToken cancellationToken)
        {
            // The follow-up link is removed before the position read, so it is gone even if that
            // read throws.
            PlanMatcher.Client.orderLinkStore.RemoveFollowUp(OrderKey);
            ProtoOAPosition position;
            try
            {
                // SingleOrDefault throws on more than one match. With no match, a position is
                // built from the plan's symbol and closing side.
                position = (await PlanMatcher.Client.GetPositionsAsync(cancellationToken).ConfigureAwait(false))
                    .SingleOrDefault(PlanMatcher.MatchesPlanPosition) ?? CreatePosition(PlanMatcher.Plan.SymbolId, PlanMatcher.Plan.ClosingSide);
            }
            catch (Exception ex) when (!PlanMatcher.Client.ProtectionsEnabled)
            {
                // The exception filter catches a failed position read only while protections are
                // disabled. In that case a warning is logged and a built position is used. With
                // protections on, the error propagates.
                PlanMatcher.Client.logger?.LogWarning(ex, Resources.Messages.qY(), OrderKey);
                position = CreatePosition(PlanMatcher.Plan.SymbolId, PlanMatcher.Plan.ClosingSide);
            }
            // A stored ExecutionEvent is cloned, so setting Position below leaves the stored event
            // unchanged. Without one, a filled event is built around ExistingOrder.
            ProtoOAExecutionEvent executionEvent = ExecutionEvent?.Clone() ?? new ProtoOAExecutionEvent
            {
                ExecutionType = ProtoOAExecutionType.OrderFilled,
                Order = ExistingOrder
            };
            executionEvent.Position = position;
            return PlanMatcher.Client.ProcessExecution(executionEvent);
        }

        public async Task<ProtoOAExecutionEvent> EndWithoutFillAsync(CancellationToken cancellationToken)
        {
            PlanMatcher.Client.orderLinkStore.RemoveFollowUp(OrderKey);
            // More than one match makes SingleOrDefault throw, and no match falls back to a
            // position built from the plan symbol. Unlike ProcessExitAsync, a failed read is never
            // caught here.
            ProtoOAPosition position = (await PlanMatcher.Client.GetPositionsAsync(cancellationToken).ConfigureAwait(false))
                .SingleOrDefault(PlanMatcher.MatchesPosition) ?? CreatePosition(PlanMatcher.Plan.SymbolId, PlanMatcher.Plan.ClosingSide);
            // False when there is no existing order or its status is anything other than
            // cancelled.
            bool cancelled = ExistingOrder?.OrderStatus == ProtoOAOrderStatus.OrderStatusCancelled;
            ProtoOAExecutionEvent closeEvent = ExitCloseHelpers.BuildCloseEvent(ExecutionEvent, position, cancelled);
            // When an existing order is known, it replaces whatever order BuildCloseEvent put on
            // the event.
            if (ExistingOrder is not null)
            {
                closeEvent.Order = ExistingOrder;
            }
            return PlanMatcher.Client.ProcessExecution(closeEvent);
        }

        public async Task WaitForExitAsync(CancellationToken cancellationToken)
        {
            // The broker order key does not exist yet, so this client order id is the link between
            // the pending record and the order being placed.
            string o = CreateClientOrderId(PlanMatcher.Plan.Label);
            // The first argument is a placeholder order id of 0. It is replaced by the real
            // OrderKey in the with expression after placement.
            CloseOrder pending = new CloseOrder(
                0L,
                PlanMatcher.Plan.SymbolId,
                (int)PlanMatcher.Plan.ClosingSide,
                ClosingVolumeOverride,
                Entries.Select(DelegateCache.Instance.ToDto).ToArray(),
                DateTime.UtcNow.Ticks,
                RemainingVolume,
                PlanMatcher.IsReversal,
                OppositeVolume,
                o);
            // The record is registered before placement. If the submission is not sent or is
            // rejected, the catch removes it and rethrows. Other exceptions leave it registered.
            PlanMatcher.Client.orderLinkStore.AddUnassignedFollowUp(o, pending);
            try
            {
                OrderKey = await PlanMatcher.Client.PlaceOrderAsync(
                    PlanMatcher.Context,
                    PlanMatcher.Plan.ClosingSide,
                    CloseVolume,
                    Resources.Messages.db(),
                    default,
                    default,
                    PlanMatcher.Plan.Label,
                    PlanMatcher.Plan.Comment,
                    cancellationToken,
                    null,
                    true,
                    false,
                    PlanMatcher.Callback,
                    o).ConfigureAwait(false);
            }
            catch (Exception ex) when (LiveBrokerExceptionData.IsSubmissionNotSent(ex) ||
                                       LiveBrokerExceptionData.IsSubmissionRejected(ex))
            {
                PlanMatcher.Client.orderLinkStore.RemoveUnassignedFollowUp(o);
                throw;
            }
            // Once placement succeeds, the order is marked as a pending close and its market
            // request is cached under OrderKey.
            PlanMatcher.Client.pendingCloses[OrderKey] = 0;
            PlanMatcher.Client.orderCache[OrderKey] = new CachedOrderRequest(
                PlanMatcher.Context.Conid,
                PlanMatcher.Plan.ClosingSide,
                CloseVolume,
                ProtoOAOrderType.Market,
                PlanMatcher.Plan.Label,
                PlanMatcher.Plan.Comment,
                PlanMatcher.Context.Conid,
                true,
                false,
                null);
            // If the unassigned record cannot be bound to OrderKey, the close is instead tied to
            // the plan's symbol id.
            if (!PlanMatcher.Client.orderLinkStore.AssignFollowUp(o, OrderKey))
            {
                PlanMatcher.Client.orderLinkStore.SetCloseConid(OrderKey, PlanMatcher.Plan.SymbolId);
            }

            // A copy of the pending record carrying the real order key is stored as the follow-up.
            CloseOrder closeEvidence = pending with { CloseOrderId = OrderKey };
            PlanMatcher.Client.orderLinkStore.SetFollowUp(closeEvidence);
        }
    }
}
