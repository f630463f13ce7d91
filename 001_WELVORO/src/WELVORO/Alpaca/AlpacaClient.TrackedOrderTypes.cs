/*
 * Declares the private helper types that the AlpacaClient partial class uses to follow its orders
 * through the broker's trade-update stream. TrackedOrder keeps each order's latest snapshot
 * together with its stream bookkeeping. OrderCompletionWaiter lets a caller await one order's
 * confirmation from the client's shared orderWaiters map, with a deadline. The records pair an
 * execution with its order, or carry order snapshots with their broker metadata.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient :
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    WELVORO.Core.LiveBroker.ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    WELVORO.Core.LiveBroker.ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe
{
    /// <summary>
    /// Keeps an execution event together with the order snapshot it belongs to, so both can be
    /// handled as one value.
    /// </summary>
    private readonly record struct ExecutionOrderPair(
        ProtoOAExecutionEvent Execution,
        OrderSnapshot Order);

    private sealed class TrackedOrder {
        public TrackedOrder(
            OrderSnapshot snapshot,
            decimal streamAppliedCumulativeFilledQuantity) {
            Snapshot = snapshot;
            StreamAppliedCumulativeFilledQuantity = streamAppliedCumulativeFilledQuantity;
        }

        public OrderSnapshot Snapshot { get; set; }
        /// <summary>
        /// The cumulative filled quantity that stream updates have already applied to this order,
        /// kept beside the snapshot.
        /// </summary>
        public decimal StreamAppliedCumulativeFilledQuantity { get; set; }
        public string LastEventName { get; set; }
        public DateTime LastEventTimestampUtc { get; set; }
        public long LastStreamGeneration { get; set; }
        public bool PreserveAcrossHealthyReconcile { get; set; }
        /// <summary>
        /// Execution ids use ordinal comparison, so ids match only when they are exactly equal,
        /// including case; the queue below keeps the same ids in the order they arrived.
        /// </summary>
        public HashSet<string> ExecutionIds { get; } = new(StringComparer.Ordinal);
        public Queue<string> ExecutionIdOrder { get; } = new();
    }

    private sealed class OrderCompletionWaiter : IDisposable {
        private readonly AlpacaClient _owner;
        private readonly long _orderId;
        private readonly TaskCompletionSource<OrderSnapshot> _completion;
        private int _released;

        public OrderCompletionWaiter(
            AlpacaClient owner,
            long orderId,
            TaskCompletionSource<OrderSnapshot> completion) {
            _owner = owner;
            _orderId = orderId;
            _completion = completion;
        }

        public Task<OrderSnapshot> Task => _completion.Task;

        public async Task<OrderSnapshot> WaitForOrderAsync(CancellationToken cancellationToken) {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The deadline is the owner's heartbeatTimeout; a cancellation the caller did not
            // request is reported as a TimeoutException, while the caller's own cancellation is
            // rethrown unchanged.
            linked.CancelAfter(_owner.heartbeatTimeout);
            try {
                return await _completion.Task
                    .WaitAsync(linked.Token)
                    .ConfigureAwait(false);
            } catch (OperationCanceledException) when (
                !cancellationToken.IsCancellationRequested) {
                throw new TimeoutException(
                    $"Timed out after {_owner.heartbeatTimeout.TotalSeconds:n0}s waiting for Alpaca trade-update confirmation of order {_orderId}.");
            }
        }

        public void Dispose() {
            // Only the first Dispose call goes past this check, so the removal and cancellation
            // below run once.
            if (Interlocked.Exchange(
                    ref _released,
                    1) != 0)
                return;

            // Removing by key and value drops the entry only while the id still maps to this same
            // completion source.
            _owner.orderWaiters.TryRemove(
                new KeyValuePair<long, TaskCompletionSource<OrderSnapshot>>(
                    _orderId,
                    _completion));
            // Has no effect if the order has already completed.
            _completion.TrySetCanceled();
        }
    }

    private sealed record AcceptedOrderSet(
        IReadOnlyList<OrderSnapshot> Orders,
        int AcceptedOrderCount);

    private sealed partial record BrokerOrderRecord(
        string AlpacaOrderId,
        DateTime SubmittedAtUtc,
        DateTime UpdatedAtUtc,
        OrderSnapshot Order,
        JsonElement? ForeignPayload);
}
