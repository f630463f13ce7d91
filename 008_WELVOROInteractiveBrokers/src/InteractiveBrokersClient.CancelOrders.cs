/*
 * Cancels a pending order for the configured account. The public entry checks the client is not
 * disposed, connects, drains queued events, and then holds RequestGate while the private helper
 * runs, so gated requests do not overlap. The helper looks up the order and builds a rejection
 * event when the lookup returns null. It sends no DELETE when the order's status is not accepted.
 * Otherwise it sends an HTTP DELETE, waits on the order, and derives an execution event, and every
 * path passes its event through ProcessExecution.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    public async Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken ct = default)
    {
        this.ThrowIfDisposed();
        await this.ConnectAsync(ct);
        await this.DrainEventsAsync(ct);
        // WaitAsync sits outside the try, so a cancellation while waiting never reaches the
        // Release below. Releasing in finally keeps a failed cancel from blocking later requests.
        await this.RequestGate.WaitAsync(ct);
        try
        {
            return await this.CancelPendingOrderAsync(orderId, ct);
        }
        finally
        {
            this.RequestGate.Release();
        }
    }

    private async Task<ProtoOAExecutionEvent> CancelPendingOrderAsync(long orderId, CancellationToken ct)
    {
        ProtoOAOrder order = await this.GetOrderAsync(orderId, ct);
        // An unknown order still yields an event. The synthetic rejection carries only the id and
        // is processed like a real one.
        if (order == null)
        {
            this.ReportOrderError(Resources.Messages.MM(), null);
            ProtoOAExecutionEvent rejected = new ProtoOAExecutionEvent
            {
                ExecutionType = ProtoOAExecutionType.OrderRejected,
                ErrorCode = Resources.Messages.MM(),
                Order = new ProtoOAOrder
                {
                    OrderId = orderId
                }
            };
            this.ProcessExecution(rejected);
            return rejected;
        }
        // The DELETE is skipped here, and the order's current state is turned into the returned
        // event.
        if (order.OrderStatus != ProtoOAOrderStatus.OrderStatusAccepted)
        {
            ProtoOAExecutionEvent current = await this.ReducePositionAsync(order, ProtoOAExecutionType.OrderAccepted, ct);
            return this.ProcessExecution(current);
        }
        using JsonDocument payload = await this.SendOptionsRequestAsync(HttpMethod.Delete, $"{Resources.Messages.MO()}{Uri.EscapeDataString(this.configuration.AccountCode)}{Resources.Messages.Mo()}{orderId}", null, ct, false, false, null);
        ProtoOAOrder updated = await this.WaitForOrderAsync(orderId, IsOrderOpen, Resources.Messages.Mp(), ct);
        ProtoOAExecutionEvent executionEvent = await this.ReducePositionAsync(updated, ProtoOAExecutionType.OrderAccepted, ct);
        ProtoOAExecutionType executionType = executionEvent.ExecutionType;
        // Only cancelled or rejected counts as final, so any other result keeps its closedOrders
        // entry.
        bool isFinal = executionType == ProtoOAExecutionType.OrderCancelled || executionType == ProtoOAExecutionType.OrderRejected;
        if (isFinal)
        {
            this.closedOrders.TryRemove(orderId, out _);
        }
        return this.ProcessExecution(executionEvent);
    }
}
