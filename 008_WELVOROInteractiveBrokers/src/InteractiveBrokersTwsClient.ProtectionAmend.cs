/*
 * Submits a batch of orders for one contract and waits for each to produce an execution event,
 * returning the first order's event. Each order id gets a completion source in the shared
 * pendingExecutions map, which the finally block clears. Orders are marked in flight in
 * orderLinkStore before sending and unmarked once settled. On failure, the catch path sends a KO
 * request for sent orders that still need one and briefly polls the first order's state. It then
 * saves state and rethrows, tagging the exception as not sent, rejected or indeterminate.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private async Task<ProtoOAExecutionEvent> RunProtectionAmendAsync(ContractDetails contract, IReadOnlyList<OrderRecord> trades, CancellationToken cancellationToken)
    {
        // One completion source per order id; ToDictionary throws on duplicate ids. Continuations
        // run asynchronously, so completing a source elsewhere does not run this method's
        // continuation inline.
        Dictionary<int, TaskCompletionSource<ProtoOAExecutionEvent>> pendingRequests = trades.ToDictionary(order => order.Id, _ => new TaskCompletionSource<ProtoOAExecutionEvent>(TaskCreationOptions.RunContinuationsAsynchronously));
        // An id that another call is already waiting on fails the batch before any order is sent.
        foreach (KeyValuePair<int, TaskCompletionSource<ProtoOAExecutionEvent>> pair in pendingRequests) if (!pendingExecutions.TryAdd(pair.Key, pair.Value)) throw new InvalidOperationException(Resources.Messages.Qu());
        HashSet<int> requestIds = [];
        bool isLocked = false;
        try
        {
            try
            {
                foreach (OrderRecord order in trades)
                {
                    // Awaiting a completed source rethrows its fault or cancellation, so a failure
                    // reported for an earlier order surfaces here before the next send.
                    foreach (TaskCompletionSource<ProtoOAExecutionEvent> completed in pendingRequests.Values.Where(pending => pending.Task.IsCompleted))
                        await completed.Task.ConfigureAwait(false);
                    // A source that completed successfully before every order has been sent also
                    // ends the batch.
                    if (pendingRequests.Values.Any(pending => pending.Task.IsCompleted))
                        throw new InvalidOperationException(Resources.Messages.QV());

                    cancellationToken.ThrowIfCancellationRequested();
                    // The in-flight marker goes in before the send. Success removes it for all
                    // orders, and the catch path decides per order whether to remove it.
                    orderLinkStore.UpsertInFlight(order.Reference, order.Conid, Resources.Messages.hm(), order.Id);
                    // Ids are added before the send, so an order whose send then throws still
                    // counts as sent in the catch path.
                    requestIds.Add(order.Id);
                    // Records whether any order carried Transmit, which later changes how the
                    // first order's absence from brokerOrdersById is read.
                    if (order.Transmit)
                        isLocked = true;
                    // The last payload argument depends on whether the order's role equals Ib.
                    await SendWithoutReplyAsync(order.Id, Resources.Messages.Kn(), [order.Id, contract.Request, BuildOrderPayload(order, order.Type, order.ExpectedLimit, order.ExpectedStop, order.Role == Resources.Messages.Ib() ? Resources.Messages.da() : Resources.Messages.Oc())], cancellationToken, null).ConfigureAwait(false);
                }

                // Waits at most 30 seconds for every event. A timeout throws TimeoutException and
                // cancellation throws OperationCanceledException; both count as transport failures
                // below.
                ProtoOAExecutionEvent[] events = await Task.WhenAll(pendingRequests.Values.Select(pending => pending.Task)).WaitAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
                foreach (OrderRecord order in trades)
                    orderLinkStore.RemoveInFlight(order.Reference);
                // A single rejected event fails the whole batch, even if the other orders were
                // accepted.
                if (events.Any(executionEvent => executionEvent.ExecutionType == ProtoOAExecutionType.OrderRejected))
                    throw new InvalidOperationException(Resources.Messages.Qv());

                // The result is the first order's event, with its Order rebuilt from tracked
                // broker state when that id is tracked.
                ProtoOAExecutionEvent result = events[0];
                if (brokerOrdersById.TryGetValue(trades[0].Id, out TrackedOrder? tracked))
                    result.Order = BuildOrder(tracked);
                return result;
            }
            catch (Exception failure)
            {
                // True only when the first order already has a fill.
                bool isCancelled = GetFilledAmount(trades[0].Id) > decimal.Zero;
                using CancellationTokenSource linkedCancellation = new(TimeSpan.FromSeconds(10));
                HashSet<int> processedIds = [];
                foreach (OrderRecord order in trades)
                {
                    // Orders the send loop never reached are cleared of Unresolved, unmarked and
                    // skipped.
                    if (!requestIds.Contains(order.Id))
                    {
                        pendingOrders[order.Id] = pendingOrders[order.Id] with { Unresolved = false, Updated = DateTime.UtcNow.Ticks };
                        orderLinkStore.RemoveInFlight(order.Reference);
                        continue;
                    }

                    // Once the first order has filled, orders with role CU or CV are only
                    // unmarked, without a KO request.
                    bool keep = isCancelled;
                    if (keep)
                    {
                        string role = order.Role;
                        keep = role == Resources.Messages.CU() || role == Resources.Messages.CV();
                    }

                    if (keep)
                    {
                        orderLinkStore.RemoveInFlight(order.Reference);
                        continue;
                    }

                    // No KO request goes out for an order already rejected or still tracked in a
                    // non-terminal status; its marker is removed.
                    if (pendingOrders[order.Id].Rejected || brokerOrdersById.TryGetValue(order.Id, out TrackedOrder? tracked) && !IsTerminalOrderStatus(tracked.Status))
                    {
                        orderLinkStore.RemoveInFlight(order.Reference);
                        continue;
                    }

                    // When disconnected or out of budget, the order is skipped and its in-flight
                    // marker stays.
                    if (!session.IsConnected || linkedCancellation.IsCancellationRequested)
                        continue;

                    try
                    {
                        // A failed KO send is logged and not retried; only successful sends reach
                        // processedIds.
                        await session.SendAsync(Resources.Messages.KO(), [order.Id, TwsObject.Of()], linkedCancellation.Token, null, false).ConfigureAwait(false);
                        processedIds.Add(order.Id);
                    }
                    catch (Exception exception)
                    {
                        logger?.LogWarning(exception, Resources.Messages.QW(), order.Id);
                    }
                }

                // Holds the first order's id, not a count.
                int processedCount = trades[0].Id;
                bool hasUnresolved = false;
                // Polls only when the first order's KO request went out, that order has no fill,
                // and the connection and budget still hold.
                if (processedIds.Contains(processedCount) && !isCancelled && session.IsConnected && !linkedCancellation.IsCancellationRequested)
                {
                    // startedAt is the deadline, two seconds ahead. The refresh below becomes
                    // eligible once 1500 ms or less remain, about 500 ms into the loop.
                    DateTime startedAt = DateTime.UtcNow + TimeSpan.FromSeconds(2);
                    bool isRunning = false;
                    while (DateTime.UtcNow < startedAt)
                    {
                        if (linkedCancellation.IsCancellationRequested || !session.IsConnected || GetFilledAmount(processedCount) > decimal.Zero)
                            break;
                        if (brokerOrdersById.TryGetValue(processedCount, out TrackedOrder? entry) && !IsTerminalOrderStatus(entry.Status))
                            break;

                        // Without a Transmit order, an untracked first order ends the poll at
                        // once; with one, the loop waits for the refresh instead.
                        if (!isLocked)
                        {
                            if (!brokerOrdersById.ContainsKey(processedCount))
                                break;
                        }
                        else if (!isRunning && !brokerOrdersById.ContainsKey(processedCount) && DateTime.UtcNow >= startedAt - TimeSpan.FromMilliseconds(1500))
                        {
                            isRunning = true;
                            try
                            {
                                // The refresh runs at most once. If still connected afterwards,
                                // hasUnresolved is set and the poll stops unless cancelledOrderIds
                                // already holds the id.
                                await RefreshTrackedOrdersAsync(linkedCancellation.Token).ConfigureAwait(false);
                                if (session.IsConnected)
                                {
                                    hasUnresolved = true;
                                    if (!cancelledOrderIds.ContainsKey(processedCount))
                                        break;
                                }
                            }
                            catch (Exception exception)
                            {
                                logger?.LogDebug(exception, Resources.Messages.Qw(), processedCount);
                            }
                        }

                        try
                        {
                            // Waits 25 ms between checks; the budget expiring during the delay
                            // ends the poll.
                            await Task.Delay(25, linkedCancellation.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                }

                // Saves state before any rethrow so the flags changed above persist.
                SaveState();
                // If no order was reached, the original exception is rethrown, marked as not sent.
                if (requestIds.Count == 0)
                {
                    LiveBrokerExceptionData.MarkSubmissionNotSent(failure);
                    throw;
                }

                OrderRecord pending = pendingOrders[processedCount];
                TrackedOrder? broker = brokerOrdersById.GetValueOrDefault(processedCount);
                // Needs the first order to have no fill plus one of these: never sent, rejected,
                // untracked with no Transmit order, tracked in a non-terminal status, or missing
                // from cancelledOrderIds after a connected refresh.
                bool entryNotLive = GetFilledAmount(processedCount) <= decimal.Zero
                    && (!requestIds.Contains(processedCount)
                        || pending.Rejected
                        || !isLocked && broker == null
                        || broker != null && !IsTerminalOrderStatus(broker.Status)
                        || hasUnresolved && session.IsConnected && !cancelledOrderIds.ContainsKey(processedCount));
                // When any order counts as rejected and the entry check holds, every order is
                // cleared and unmarked, and the exception is tagged as rejected.
                if (trades.Any(IsRejected) && entryNotLive)
                {
                    foreach (OrderRecord order in trades)
                    {
                        pendingOrders[order.Id] = pendingOrders[order.Id] with { Unresolved = false, Updated = DateTime.UtcNow.Ticks };
                        orderLinkStore.RemoveInFlight(order.Reference);
                    }

                    SaveState();
                    LiveBrokerExceptionData.MarkSubmissionRejected(failure);
                    throw;
                }

                // Only IO, timeout and cancellation failures become indeterminate; other
                // exceptions are rethrown unchanged.
                bool transportFailure = failure is IOException || failure is TimeoutException || failure is OperationCanceledException;
                if (!transportFailure)
                    throw;

                // The message embeds the first order id and the original failure message.
                throw new LiveBrokerMutationIndeterminateException($"{Resources.Messages.QX()}{trades[0].Id}{Resources.Messages.Qx()}{failure.Message}{Resources.Messages.QY()}");
            }
        }
        finally
        {
            // Unregisters every id this call registered, whether the call returned or threw.
            foreach (int id in pendingRequests.Keys)
                pendingExecutions.TryRemove(id, out _);
        }
    }
}
