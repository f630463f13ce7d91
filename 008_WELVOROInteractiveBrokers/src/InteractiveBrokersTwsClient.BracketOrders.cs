/*
 * Places each leg of a protective bracket as its own order, one at a time. Each leg is recorded
 * locally and in the link store, and the state is saved, before the request goes out, so a leg
 * whose outcome is unknown stays marked as in flight. Any failure other than cancellation is
 * rethrown and ends the loop, so later legs are not sent while earlier ones stay recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private async Task PlaceBracketOrderAsync(ContractDetails spec, long orderId, ProtoOATradeSide side, string label, string account, string venue, string note, IReadOnlyList<ReplacementOrder> instructions, CancellationToken cancellationToken)
    {
        // Legs go out in ascending price order, whatever order the caller passes them in.
        foreach (ReplacementOrder instruction in instructions.OrderBy((ReplacementOrder order) => order.Price))
        {
            // Quantity is normalized for the contract before the record is built, so the stored
            // record and the sent payload carry the same value.
            decimal quantity = NormalizeQuantity(spec, instruction.Volume);
            OrderRecord pendingOrder = CreatePendingOrder((int)orderId, 0, spec.Id, label, quantity, instruction.Role, instruction.Price, account, venue, note, true);
            // Keyed by the new leg's id; an existing entry with the same id is replaced.
            pendingOrders[pendingOrder.Id] = pendingOrder;
            orderLinkStore.AddProtectionOrderId(orderId, spec.Id, (int)side, (long)pendingOrder.Id, venue, note);
            orderLinkStore.UpsertInFlight(pendingOrder.Reference, spec.Id, Resources.Messages.ProtectionReferenceKind(), (long?)pendingOrder.Id);
            // State is saved before sending, so the recorded leg and its in-flight marker exist
            // even if the request then fails or never returns.
            SaveState();

            try
            {
                ProtoOAExecutionEvent protoOAExecutionEvent = await SendRequestAsync(
                    pendingOrder.Id,
                    Resources.Messages.OrderRequestName(),
                    new object[]
                    {
                        pendingOrder.Id,
                        spec.Request,
                        BuildOrderPayload(pendingOrder, pendingOrder.Type, pendingOrder.ExpectedLimit, pendingOrder.ExpectedStop, Resources.Messages.ProtectionPayloadTag())
                    },
                    cancellationToken,
                    null).ConfigureAwait(continueOnCapturedContext: false);

                // Any response means the outcome is known, so the in-flight marker is dropped
                // before the rejection check.
                orderLinkStore.RemoveInFlight(pendingOrder.Reference);
                if (protoOAExecutionEvent.ExecutionType == ProtoOAExecutionType.OrderRejected)
                {
                    // Marking the exception as rejected lets the handler below and callers tell a
                    // broker refusal from other failures.
                    throw LiveBrokerExceptionData.MarkSubmissionRejected(new InvalidOperationException(protoOAExecutionEvent.ErrorCode));
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Only a submission known not to have been sent, or one rejected, clears the
                // marker. Other failures, and cancellation, which skips this handler, leave it in
                // place.
                if (LiveBrokerExceptionData.IsSubmissionNotSent(ex))
                {
                    orderLinkStore.RemoveInFlight(pendingOrder.Reference);
                }
                else if (LiveBrokerExceptionData.IsSubmissionRejected(ex))
                {
                    orderLinkStore.RemoveInFlight(pendingOrder.Reference);
                }

                throw;
            }
        }
    }
}
