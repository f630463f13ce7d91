/*
 * Polls the broker for order and position state until it settles or a short deadline passes.
 * AwaitOrderExecutionAsync fetches an order and its executions, replays all but the last through
 * ProcessExecution and returns the last; if none arrive within six seconds it subscribes to the
 * order and returns a synthesized OrderAccepted event. The position overload of GetPositionsAsync
 * waits until a position is gone or has shrunk enough, and reports whether that happened.
 * ModifyOrderAsync re-reads an accepted, still-working order until its status changes.
 */
using System.Collections.Concurrent;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using OpenAPI.Net.Helpers;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private enum ProtectiveKind
    {
        StopLoss,
        TakeProfit
    }

    private async Task<ProtoOAExecutionEvent> AwaitOrderExecutionAsync(long orderId, PositionSnapshot contract, CancellationToken cancellationToken)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(6);
        ProtoOAOrder order = null;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                order = await GetOrderAsync(orderId, cancellationToken);
                if (order != null)
                {
                    IReadOnlyList<ProtoOAExecutionEvent> executions = await GetOrderExecutionsAsync(order, cancellationToken);
                    if (executions != null)
                    {
                        if (order.OrderStatus != ProtoOAOrderStatus.OrderStatusAccepted)
                        {
                            this.cancelledOrders[orderId] = 0;
                            this.closedOrders.TryRemove(orderId, out _);
                        }
                        // Earlier executions are handed to ProcessExecution in order, while the
                        // final one is returned to the caller rather than processed here.
                        foreach (ProtoOAExecutionEvent execution in executions.Take(executions.Count - 1))
                            ProcessExecution(execution);
                        return executions[executions.Count - 1];
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                this.logger?.LogWarning(ex, nameof(InteractiveBrokersClient) + ".WaitForOwnedExitOrderAsync failed: {PositionId}", orderId);
                // Any failure other than cancellation stops polling early and falls through to the
                // accepted-order fallback instead of propagating.
                break;
            }
            await Task.Delay(400, cancellationToken);
        }

        EnsureSubscription(orderId);
        // The fallback prefers the last fetched order, otherwise builds one from orderCache
        // stamped with the current Unix time in milliseconds; status is forced to accepted on a
        // copy.
        ProtoOAOrder accepted = order ?? BuildOrder(orderId, contract, this.orderCache[orderId], ProtoOAOrderStatus.OrderStatusAccepted, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, null, null);
        return new ProtoOAExecutionEvent { ExecutionType = ProtoOAExecutionType.OrderAccepted, Order = new ProtoOAOrder(accepted) { OrderStatus = ProtoOAOrderStatus.OrderStatusAccepted } };
    }

    private async Task<(IReadOnlyList<ProtoOAPosition>, bool)> GetPositionsAsync(long positionId, long initialVolume, long requiredReduction, CancellationToken cancellationToken)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(6);
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<ProtoOAPosition> positions = await GetPositionsAsync(cancellationToken);
            ProtoOAPosition position = positions.FirstOrDefault(x => x.PositionId == positionId);
            if (position == null)
                return (positions, true);
            long volume = position.TradeData?.Volume ?? 0L;
            // A closed or emptied position counts as done. For example, with initialVolume 100000
            // and requiredReduction 40000, a volume of 60000 ends the wait while 70000 keeps
            // polling.
            if (volume <= 0 || initialVolume - volume >= requiredReduction)
                return (positions, true);
            await Task.Delay(400, cancellationToken);
        }

        // On timeout a fresh snapshot is still returned, flagged false so callers know the
        // reduction was not observed.
        return (await GetPositionsAsync(cancellationToken), false);
    }

    private async Task<ProtoOAOrder> ModifyOrderAsync(long orderId, ProtoOAOrder order, CancellationToken cancellationToken)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        // Exits once the status leaves accepted, the order stops working, or five seconds pass; a
        // null order returns at once.
        while (order?.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted && IsWorkingOrder(orderId) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            order = await GetOrderAsync(orderId, cancellationToken).ConfigureAwait(false);
        }

        return order;
    }
}
