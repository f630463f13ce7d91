/*
 * Implements part of an Interactive Brokers client: amending orders, unsupported simulation and
 * tick-data calls, trendbar range checks, teardown, order-stream startup, per-symbol reference
 * counts and mapping order status to execution events. EnsureSubscription and ResetState share
 * ordersLock, cancellationSource and OrderStreamTask, so at most one background loop runs at a
 * time and a reset lets the next subscription start a fresh one. Dispose stops streams and
 * polling, calls ResetState, then disposes the HTTP client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Runs the amend through BrokerSubmissionGuard.RunAsync, which supplies the onBeforeDispatch
    /// callback that AmendOrderCoreAsync receives.
    /// </summary>
    public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(long orderId, double? limitPrice = null, double? stopPrice = null, CancellationToken cancellationToken = default)
    {
        return BrokerSubmissionGuard.RunAsync<ProtoOAExecutionEvent>(
            onBeforeDispatch => AmendOrderCoreAsync(orderId, limitPrice, stopPrice, onBeforeDispatch, cancellationToken),
            false);
    }

    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default)
    {
        throw new InvalidOperationException("IB broker does not support backtest-only state reset; use the IB Gateway UI to clear the paper account.");
    }

    /// <summary>
    /// This is not an async iterator, so the disposed, cancellation and NotSupportedException
    /// checks all throw as soon as the method is called, in that order.
    /// </summary>
    public IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(long symbolId, ProtoOAQuoteType quoteType, long fromTimestamp, long toTimestamp, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        throw new NotSupportedException("IB tick-data historical quotes are not exposed by this client.");
    }

    /// <summary>
    /// Both timestamps must be positive and toTimestamp must not be earlier than fromTimestamp;
    /// equal values pass (100 to 100 is accepted). A count of 0 or less throws.
    /// </summary>
    private static void ValidateTrendbarRange(long fromTimestamp, long toTimestamp, int count)
    {
        if (fromTimestamp <= 0 || toTimestamp <= 0 || toTimestamp < fromTimestamp)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.dx(), Resources.Messages.dY());
        }

        if (count <= 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.dy(), count, Resources.Messages.dZ());
        }
    }

    /// <summary>
    /// ProtectionsEnabled works as the one-time teardown flag here: it is set on the first call, so
    /// a later call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (ProtectionsEnabled)
        {
            return;
        }

        ProtectionsEnabled = true;

        // StreamsStarted is cleared before the stream, polling and order loop are stopped;
        // httpClient is disposed last.
        StreamsStarted = false;
        StopStream();
        StopPolling();
        ResetState();
        ReleasePacingSession();
        httpClient.Dispose();
    }

    /// <summary>
    /// Starts the background loop only if there is no running OrderStreamTask. An orderId of 0 or
    /// less throws, and an id in cancelledOrders returns before anything is recorded.
    /// </summary>
    private void EnsureSubscription(long orderId)
    {
        if (orderId <= 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.dz());
        }

        if (cancelledOrders.ContainsKey(orderId))
        {
            return;
        }

        // This write to closedOrders happens outside ordersLock.
        closedOrders[orderId] = 0;
        lock (ordersLock)
        {
            var streamTask = OrderStreamTask;
            if (streamTask != null && !streamTask.IsCompleted)
            {
                return;
            }

            // The previous token source is disposed and replaced before the new loop starts.
            cancellationSource?.Dispose();
            cancellationSource = new CancellationTokenSource();
            OrderStreamTask = Task.Run(RunBackgroundLoopAsync);
        }
    }

    /// <summary>
    /// Each positive id is counted once per call. For example, [5, 5, -1, 7] becomes [5, 7], and
    /// each count goes up by one. The returned OrderCountReleaser gets the same id array.
    /// </summary>
    private IDisposable SubscribeSymbols(IEnumerable<long> ids)
    {
        var uniqueIds = ids.Where(static id => id > 0).Distinct().ToArray();
        for (var index = 0; index < uniqueIds.Length; index++)
        {
            seenExecutionIds.AddOrUpdate(uniqueIds[index], 1, static (_, count) => count + 1);
        }

        return new OrderCountReleaser(seenExecutionIds, uniqueIds);
    }

    private void ResetState()
    {
        lock (ordersLock)
        {
            // Cancels the token before disposing it. Setting OrderStreamTask to null lets the next
            // EnsureSubscription start a new loop.
            cancellationSource?.Cancel();
            cancellationSource?.Dispose();
            cancellationSource = null;
            OrderStreamTask = null;
            closedOrders.Clear();
        }
    }

    /// <summary>
    /// Accepted orders take the caller's acceptedType, and Expired is mapped to OrderRejected. Any
    /// status not listed throws InvalidDataException.
    /// </summary>
    private static ProtoOAExecutionEvent BuildExecutionEvent(ProtoOAOrder order, ProtoOAExecutionType acceptedType)
    {
        var executionType = order.OrderStatus switch
        {
            ProtoOAOrderStatus.OrderStatusAccepted => acceptedType,
            ProtoOAOrderStatus.OrderStatusFilled => ProtoOAExecutionType.OrderFilled,
            ProtoOAOrderStatus.OrderStatusRejected => ProtoOAExecutionType.OrderRejected,
            ProtoOAOrderStatus.OrderStatusExpired => ProtoOAExecutionType.OrderRejected,
            ProtoOAOrderStatus.OrderStatusCancelled => ProtoOAExecutionType.OrderCancelled,
            _ => throw new InvalidDataException($"{Resources.Messages.EA()}{order.OrderStatus}{Resources.Messages.cm()}"),
        };

        var executionEvent = new ProtoOAExecutionEvent
        {
            ExecutionType = executionType,
            Order = order,
        };
        if (executionType == ProtoOAExecutionType.OrderRejected)
        {
            // The status name is stored as the error code, so an expired order and a rejected
            // order can still be told apart.
            executionEvent.ErrorCode = order.OrderStatus.ToString();
        }

        return executionEvent;
    }
}
