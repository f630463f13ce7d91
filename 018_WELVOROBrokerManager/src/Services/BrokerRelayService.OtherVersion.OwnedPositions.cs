/*
 * Relays two owned-position trade operations, reducing a position and amending its stop-loss or
 * take-profit, from a client session to a live broker connection. Each handler resolves the
 * connection and broker for the session and requested id. It deserializes the JSON payload into a
 * typed request and requires the broker to expose the matching capability interface. It then runs
 * the broker call through ExecuteBrokerOperationAsync with the caller's cancellation token and
 * markDispatched callback. After CompleteBrokerOperation, it returns the resulting execution event
 * as a base64 proto payload wrapped in a JSON node.
 */
using System.Text.Json.Nodes;
using WELVORO.Core.LiveBroker;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService
{
        /// <summary>
        /// Picks between the capability's plan-based overload and its plain overload, depending on
        /// which request fields are populated.
        /// </summary>
        private async Task<JsonNode?> ReduceOwnedPositionAsync(
            BrokerRelayClientSession session,
            string requestedConnectionId,
            JsonNode? payload,
            CancellationToken cancellationToken,
            Action markDispatched)
        {
            var (connection, broker) = ResolveBroker(session, requestedConnectionId);
            LiveBrokerOwnedPositionReductionRequest request = Deserialize<LiveBrokerOwnedPositionReductionRequest>(
                payload,
                ReduceOwnedPositionOperation);
            // Validation runs after deserialization but before the capability lookup, and before
            // anything is handed to ExecuteBrokerOperationAsync.
            request.Validate();
            ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide> reduction =
                RequireBrokerCapability<ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>>(
                    broker,
                    OwnedPositionReductionCapability);
            ProtoOAExecutionEvent result;
            // The plan path is taken if any of these is set: a holder volume, a positive opposite
            // volume, an extended-hours flag, or a non-empty Entries list. A request with only
            // symbol, side, volume, EntryOrderIds, label and comment, and OppositeHeldVolume 0,
            // falls to the plain overload.
            if (request.HolderVolumeBeforeExit.HasValue ||
                request.OppositeHeldVolume > 0 ||
                request.EnableExtendedHours.HasValue ||
                request.Entries is { Count: > 0 })
            {
                // The plan, including ResolveEntries, is built once here, before dispatch, so the
                // lambda only forwards it with the operation token. ClosingSide is cast straight
                // to ProtoOATradeSide.
                LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan = new LiveBrokerOwnedExitPlan<ProtoOATradeSide>(
                    request.SymbolId,
                    (ProtoOATradeSide)request.ClosingSide,
                    request.Volume,
                    request.HolderVolumeBeforeExit,
                    request.OppositeHeldVolume,
                    request.ResolveEntries(),
                    request.Label,
                    request.Comment,
                    request.EnableExtendedHours);
                result = await ExecuteBrokerOperationAsync(
                    session,
                    connection,
                    broker,
                    ReduceOwnedPositionOperation,
                    cancellationToken,
                    operationToken => reduction.ReduceOwnedPositionAsync(plan, operationToken),
                    markDispatched);
            }
            else
            {
                // This path passes EntryOrderIds, not resolved entries, and carries no holder,
                // opposite-volume or extended-hours data.
                result = await ExecuteBrokerOperationAsync(
                    session,
                    connection,
                    broker,
                    ReduceOwnedPositionOperation,
                    cancellationToken,
                    operationToken => reduction.ReduceOwnedPositionAsync(
                        request.SymbolId,
                        (ProtoOATradeSide)request.ClosingSide,
                        request.Volume,
                        request.EntryOrderIds,
                        request.Label,
                        request.Comment,
                        operationToken),
                    markDispatched);
            }

            // Reached only when the awaited operation returns without throwing.
            CompleteBrokerOperation(broker);
            return LiveBrokerJson.SerializeToNode(
                new LiveBrokerProtoPayload
                {
                    DataBase64 = EncodeProtoPayload(result)
                });
        }

        private async Task<JsonNode?> AmendOwnedPositionProtectionAsync(
            BrokerRelayClientSession session,
            string requestedConnectionId,
            JsonNode? payload,
            CancellationToken cancellationToken,
            Action markDispatched)
        {
            // Unlike the reduce handler, the capability check here happens before the payload is
            // deserialized.
            var (connection, broker) = ResolveBroker(session, requestedConnectionId);
            ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent> amend =
                RequireBrokerCapability<ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>>(
                    broker,
                    OwnedProtectionAmendCapability);
            LiveBrokerAmendOwnedPositionProtectionRequest request = Deserialize<LiveBrokerAmendOwnedPositionProtectionRequest>(
                payload,
                AmendOwnedPositionProtectionOperation);
            // The position id must be positive, and EntryOrderIds must hold 1 to 500 ids, each
            // positive. HolderVolume must not be negative. A null or empty id list, or one with
            // 501 ids, is rejected with the same message.
            if (request.PositionId <= 0 ||
                request.EntryOrderIds is not { Count: > 0 and <= 500 } ||
                request.EntryOrderIds.Any(id => id <= 0) ||
                request.HolderVolume < 0L)
            {
                throw new ArgumentException(
                    "A valid cTrader position id is required to amend broker protection.");
            }
            // Entries are converted only when the list is non-empty, so a null or empty list
            // reaches the broker as null.
            LiveBrokerOwnedEntry[]? entries = request.Entries is { Count: > 0 }
                ? request.Entries.Select(static entry => entry.ToLiveBrokerOwnedEntry()).ToArray()
                : null;
            // HolderVolume and the converted entries follow the operation token in the argument
            // order of AmendOwnedPositionProtectionAsync.
            ProtoOAExecutionEvent result = await ExecuteBrokerOperationAsync(
                session,
                connection,
                broker,
                AmendOwnedPositionProtectionOperation,
                cancellationToken,
                operationToken => amend.AmendOwnedPositionProtectionAsync(
                    request.PositionId,
                    request.EntryOrderIds,
                    request.StopLoss,
                    request.TakeProfit,
                    request.ClearStopLoss,
                    request.ClearTakeProfit,
                    operationToken,
                    request.HolderVolume,
                    entries),
                markDispatched);

            CompleteBrokerOperation(broker);
            // The result is encoded the same way as in the reduce handler, so clients decode both
            // operations alike.
            return LiveBrokerJson.SerializeToNode(
                new LiveBrokerProtoPayload
                {
                    DataBase64 = EncodeProtoPayload(result)
                });
        }
}
