/*
 * Closes an owned position with a market exit order and reports how it ended, alongside small
 * helpers that filter owned entries and shrink replacement order volumes. ExecuteAsync sends the
 * order and stores the broker's reply in ExistingEvent. ExecuteCloseAsync reads that event and the
 * shared pendingOrders and brokerOrdersById maps, then polls until the order fills, is rejected,
 * reaches a terminal status or the wait runs out. ExecuteWithEventAsync clears the exit's link
 * records, marks its pending entry resolved, saves state and builds a close event from the
 * matching position and tracked order.
 */
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private sealed partial class CloseContext
    {
        internal async Task<ProtoOAExecutionEvent> ExecuteWithEventAsync(CancellationToken cancellationToken)
        {
            var client = Scope.Client;
            // Both link records for the exit are dropped before SaveState, so the saved snapshot
            // no longer carries them.
            client.orderLinkStore.RemoveInFlight(ExitKey);
            client.orderLinkStore.RemoveFollowUp(ExitOrderId);
            var pending = client.pendingOrders;
            // The pending record is replaced through a with-expression, which marks it resolved
            // and stamps the current UTC ticks.
            pending[ExitOrderId] = pending[ExitOrderId] with
            {
                Unresolved = false,
                Updated = DateTime.UtcNow.Ticks
            };
            client.SaveState();

            var positions = await client.GetPositionsAsync(cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if more than one position matches. If none matches, a fresh
            // position for the plan's symbol and closing side is used instead.
            var position = positions.SingleOrDefault(Scope.MatchesPlanPosition)
                           ?? CreatePosition(Scope.ExitPlan.SymbolId, ClosingSide);

            client.brokerOrdersById.TryGetValue(ExitOrderId, out var tracked);
            // True only when the order is tracked and its status is one of the two values that
            // ExecuteCloseAsync maps to cancelled or partial fill.
            var cancelled = tracked != null
                            && (tracked.Status == Resources.Messages.ID() || tracked.Status == Resources.Messages.Id());

            var closeEvent = ExitCloseHelpers.BuildCloseEvent(ExistingEvent, position, cancelled);
            // An untracked order leaves the event's order as BuildCloseEvent set it.
            if (tracked != null)
            {
                closeEvent.Order = client.BuildOrder(tracked);
            }
            return closeEvent;
        }

        internal async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var client = Scope.Client;
            try
            {
                // The market order payload carries no price values. The reply is kept in
                // ExistingEvent, which ExecuteCloseAsync reads.
                ExistingEvent = await client.SendRequestAsync(
                        ExitOrderId,
                        Resources.Messages.Kn(),
                        new object[]
                        {
                            ExitOrderId,
                            Scope.Context.Request,
                            client.BuildOrderPayload(ExitSnapshotState, ProtoOAOrderType.Market, null, null, Resources.Messages.da())
                        },
                        cancellationToken,
                        Scope.Continuation)
                    .ConfigureAwait(false);
            }
            catch (BrokerRequestException ex)
            {
                // On a send failure the follow-up link is removed, and the exception is rethrown
                // as wrapped by WrapNotSent.
                client.orderLinkStore.RemoveFollowUp(ExitOrderId);
                throw ExitCloseHelpers.WrapNotSent(ex, false);
            }
        }

        internal async Task<OwnedExitClose> ExecuteCloseAsync(CancellationToken cancellationToken)
        {
            var client = Scope.Client;
            // A rejection that is already known ends the call at once, without waiting.
            if (ExistingEvent?.ExecutionType == ProtoOAExecutionType.OrderRejected)
                return OwnedExitClose.EndedWithoutFill;
            if (client.pendingOrders[ExitOrderId].Rejected)
                return OwnedExitClose.EndedWithoutFill;

            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // CloseFillWait bounds the whole polling loop through the linked token.
                linked.CancelAfter(client.CloseFillWait);
                try
                {
                    // Polls every 150 ms and refreshes the tracked orders. The loop stops on a
                    // fill event, a rejected pending record or a terminal status.
                    while (ExistingEvent?.ExecutionType != ProtoOAExecutionType.OrderFilled)
                    {
                        if (client.pendingOrders[ExitOrderId].Rejected)
                            break;
                        if (client.brokerOrdersById.TryGetValue(ExitOrderId, out var current)
                            && IsTerminalOrderStatus(current.Status))
                            break;

                        await Task.Delay(150, linked.Token).ConfigureAwait(false);
                        await client.RefreshTrackedOrdersAsync(linked.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !Scope.CancelToken.IsCancellationRequested)
                {
                    // Only the CloseFillWait timeout lands here, and it reports that the order may
                    // still be working. Cancellation by the caller or by the scope propagates
                    // instead.
                    return OwnedExitClose.Working;
                }

                // This refresh uses the caller's token, so the expired or nearly expired linked
                // deadline cannot cut it short.
                await client.RefreshTrackedOrdersAsync(cancellationToken).ConfigureAwait(false);

                if (client.brokerOrdersById.TryGetValue(ExitOrderId, out var tracked))
                {
                    var refreshed = new ProtoOAExecutionEvent();
                    var status = tracked.Status;
                    ProtoOAExecutionType executionType;
                    // For example, a cancel-type status with 2 filled becomes OrderPartialFill,
                    // and with 0 filled becomes OrderCancelled. Any other status keeps the
                    // previous type, or OrderAccepted if there was none.
                    if (status == Resources.Messages.hU())
                        executionType = ProtoOAExecutionType.OrderFilled;
                    else if (status == Resources.Messages.hT())
                        executionType = ProtoOAExecutionType.OrderRejected;
                    else if (status == Resources.Messages.ID() || status == Resources.Messages.Id())
                        executionType = client.GetFilledAmount(ExitOrderId) > decimal.Zero
                            ? ProtoOAExecutionType.OrderPartialFill
                            : ProtoOAExecutionType.OrderCancelled;
                    else
                        executionType = ExistingEvent?.ExecutionType ?? ProtoOAExecutionType.OrderAccepted;

                    refreshed.ExecutionType = executionType;
                    refreshed.Order = client.BuildOrder(tracked);
                    // The error code from the earlier event is carried over.
                    refreshed.ErrorCode = ExistingEvent?.ErrorCode;
                    ExistingEvent = refreshed;
                }

                if (client.pendingOrders[ExitOrderId].Rejected)
                    return OwnedExitClose.EndedWithoutFill;
                // The outcome rests on the filled amount, not on the event type, so any positive
                // partial fill returns Filled.
                if (client.GetFilledAmount(ExitOrderId) <= decimal.Zero)
                    return OwnedExitClose.EndedWithoutFill;
                return OwnedExitClose.Filled;
            }
        }
    }

    private sealed class ExitHoldingFilter
    {
        public HashSet<long> filledOrderIds;

        internal bool IsFilledOrTracked(LiveBrokerOwnedEntry entry)
        {
            // An entry with no filled volume passes only if its order id is in filledOrderIds. Any
            // positive fill passes.
            if (entry.FilledVolume <= 0L)
                return filledOrderIds.Contains(entry.OrderId);
            return true;
        }
    }

    private sealed class VolumeReducer
    {
        public long volumeReduction;

        internal ReplacementOrder ReduceVolume(ReplacementOrder order)
        {
            // Role and price stay the same, and the volume is clamped at zero. For example, 10
            // minus 3 gives 7, and 5 minus 8 gives 0.
            return new ReplacementOrder(order.Role, order.Price, Math.Max(0L, order.Volume - volumeReduction));
        }
    }

    private sealed partial class AsyncStreamStarter
    {
        public InteractiveBrokersTwsClient client;
        public int key;
    }
}
