using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    public async Task CancelOrderAsync(long orderId, CancellationToken ct = default(CancellationToken))
    {
        ProtoOAOrder? order = await this.GetOrderAsync2(orderId, ct).ConfigureAwait(false);
        order = await this.ModifyOrderAsync(orderId, order, ct).ConfigureAwait(false);
        // Only an accepted order, which is still working, is sent a cancel. Any other state goes
        // straight to recording fills.
        if (order?.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted)
        {
            try
            {
                var path = $"{Resources.Messages.MO()}{Uri.EscapeDataString(this.AccountCode)}{Resources.Messages.Mo()}{orderId}";
                using var document = await this.SendOptionsRequestAsync(HttpMethod.Delete, path, null, ct, false, false, null).ConfigureAwait(false);
                await this.HandleExecutionEventAsync(document.RootElement, ct).ConfigureAwait(false);
                // Wait until the order no longer counts as active, so fills are read after the
                // cancel has settled.
                order = await this.WaitForOrderAsync(orderId, DelegateCache.Instance.IsOrderStillActive, Resources.Messages.MQ(), ct).ConfigureAwait(false);
            }
            catch (InteractiveBrokersApiException)
            {
                order = await this.GetOrderAsync2(orderId, ct).ConfigureAwait(false);
                order = await this.ModifyOrderAsync(orderId, order, ct).ConfigureAwait(false);
                // Rethrow only if the order can't be read or is still accepted. If it reached
                // another state meanwhile, the cancel failure is dropped and its fills are still
                // recorded.
                if (order == null || order.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted)
                    throw;
            }
        }
        // A null order has nothing to record.
        if (order == null)
            return;
        var executions = await this.GetOrderExecutionsAsync(order, ct).ConfigureAwait(false);
        if (executions == null)
            return;
        foreach (ProtoOAExecutionEvent item in executions)
        {
            this.ProcessExecution(item);
        }
    }

    public async Task<InteractiveBrokersGatewaySessionInfo> LogoutAsync(CancellationToken ct = default(CancellationToken))
    {
        // Checked first, so a disposed client never reopens a gateway session.
        this.ThrowIfDisposed();
        return await this.ConnectGatewayAsync(true, ct);
    }
}
