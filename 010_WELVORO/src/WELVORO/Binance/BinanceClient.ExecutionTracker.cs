/*
 * Supplies JSON read helpers, price-filter checks and an order-snapshot lookup for the Binance
 * client, plus an ExecutionTracker that gathers execution events for one order and lets a caller
 * wait until they match an order envelope. ApplyExecution adds up deal fills and replaces its
 * completion source on every call, which wakes any waiter. Fail stores an exception that the next
 * check rethrows. WaitForExecutionAsync re-runs TryTakeExecution under the shared lock after each
 * wake-up, and turns its own 10-second limit into a TimeoutException.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using App.Serialization;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable,
    ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource
{
    /// <summary>
    /// An Undefined element, such as a default JsonElement, yields 0 without reading any property.
    /// </summary>
    internal static decimal ReadDecimal(JsonElement element, string propertyName)
        => element.ValueKind == JsonValueKind.Undefined ? 0m : JsonElementExtensions.GetDecimalProperty(element, propertyName, decimal.Zero);

    /// <summary>
    /// An Undefined element yields false even when the fallback is true.
    /// </summary>
    internal static bool ReadBool(JsonElement element, string propertyName, bool fallback = false)
        => element.ValueKind != JsonValueKind.Undefined && JsonElementExtensions.GetBooleanProperty(element, propertyName, fallback);

    /// <summary>
    /// A missing shard socket gives null, which compares unequal to Open, so the result is false.
    /// </summary>
    private bool IsStreamOpen(int client)
        => GetShardSocket(client)?.State == WebSocketState.Open;

    /// <summary>
    /// A pair with no subscription gives 0, and a pair with no stored id gives a null client order
    /// id.
    /// </summary>
    private (string pairKey, int subscription, int? clientOrderId) GetOrderSnapshot(string pair)
    {
        string pairKey = pair;
        int subscription = marketSubscriptions.GetValueOrDefault(pair);
        return (pairKey, subscription, clientOrderIds.TryGetValue(pair, out var clientOrderId) ? clientOrderId : null);
    }

    /// <summary>
    /// Every rejection is marked as not sent. A MinPrice or MaxPrice of zero means no bound. For
    /// example, a tick of 0.01 and a price of 10.005 leave a remainder of 0.005, so the price is
    /// rejected.
    /// </summary>
    private static void ValidatePriceFilters(decimal? price, BinanceSymbol symbol)
    {
        if (price is not { } value)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException(StringTable.ResourceText127()));

        if (value <= decimal.Zero)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException(StringTable.ResourceText127()));

        if (value % symbol.TickSize != decimal.Zero)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException(StringTable.ResourceText127()));

        if (symbol.MinPrice > decimal.Zero && value < symbol.MinPrice)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException(StringTable.ResourceText127()));

        if (symbol.MaxPrice > decimal.Zero && value > symbol.MaxPrice)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException(StringTable.ResourceText127()));
    }

    private sealed class ExecutionTracker
    {
        private readonly object syncRoot = new();
        /// <summary>
        /// Continuations run asynchronously so that woken waiters never run inside the lock.
        /// </summary>
        private TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private ProtoOAExecutionEvent? firstEvent;
        private ProtoOAExecutionEvent? latestEvent;
        private ProtoOAExecutionEvent? finalEvent;
        private decimal targetVolume;
        private decimal filledQuantity;
        private bool hasDeal;
        private Exception? pendingException;

        /// <summary>
        /// The lock is re-entered when this is called from WaitForExecutionAsync, which is allowed
        /// because Monitor locks are reentrant.
        /// </summary>
        public bool TryTakeExecution(JsonElement envelope, out ProtoOAExecutionEvent? execution)
        {
            lock (syncRoot)
            {
                if (pendingException != null)
                    throw pendingException;

                execution = firstEvent;
                var cumulativeFill = JsonElementExtensions.GetDecimalProperty(envelope, StringTable.ResourceText73(), decimal.Zero);
                var status = JsonElementExtensions.GetStringProperty(envelope, StringTable.ResourceText59(), StringTable.ResourceText26());
                var finished = status == StringTable.ResourceText61()
                    || status == StringTable.ResourceText62()
                    || status == StringTable.ResourceText63()
                    || status == StringTable.ResourceText64()
                    || status == StringTable.ResourceText65();

                // If the envelope reports a cumulative fill of 5 but only 3 has been applied, the
                // method keeps waiting.
                if (execution == null || filledQuantity < cumulativeFill)
                    return false;

                // A finished status with no finishing event recorded yet means the final update
                // has not arrived.
                if (finished && !hasDeal)
                    return false;

                // With no volume on either side, the final event is returned if there is one,
                // otherwise the first.
                if (cumulativeFill <= decimal.Zero && targetVolume <= decimal.Zero && filledQuantity <= decimal.Zero)
                {
                    if (finalEvent != null)
                        execution = finalEvent;
                    return true;
                }

                // A deal event is required, and once the order has finished, the fills must reach
                // the target volume.
                if (latestEvent == null || hasDeal && filledQuantity < targetVolume)
                    return false;

                execution = latestEvent;
                return true;
            }
        }


        public void Fail(Exception exception)
        {
            lock (syncRoot)
            {
                pendingException = exception;
                // Completing the current task wakes waiters, which then rethrow through
                // TryTakeExecution.
                completion.TrySetResult();
            }
        }

        public void ApplyExecution(ProtoOAExecutionEvent execution, decimal quantity, bool finished)
        {
            lock (syncRoot)
            {
                if (execution.Deal is { } deal)
                {
                    filledQuantity += CryptoQuantityEncoding.Decode(deal.FilledVolume);
                    latestEvent = execution;
                }

                // The largest quantity seen before the finish becomes the target, and its event is
                // kept as the first.
                if (quantity >= targetVolume && !hasDeal)
                {
                    firstEvent = execution;
                    targetVolume = quantity;
                }

                if (finished && !hasDeal)
                {
                    hasDeal = true;
                    finalEvent = execution;
                }

                // The source is swapped before the old one completes, so woken waiters capture the
                // new task.
                var previous = completion;
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                previous.TrySetResult();
            }
        }


        public async Task<ProtoOAExecutionEvent> WaitForExecutionAsync(JsonElement order, CancellationToken cancellationToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linked.CancelAfter(TimeSpan.FromSeconds(10));

            try
            {
                while (true)
                {
                    Task waitForChange;
                    lock (syncRoot)
                    {
                        // The task is captured before the check, so a change made after the check
                        // still ends the wait.
                        waitForChange = completion.Task;
                        if (TryTakeExecution(order, out var execution))
                            return execution!;
                    }

                    await waitForChange.WaitAsync(linked.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the internal timeout becomes a TimeoutException; cancellation by the caller
                // propagates unchanged.
                throw new TimeoutException();
            }
        }
    }
}
