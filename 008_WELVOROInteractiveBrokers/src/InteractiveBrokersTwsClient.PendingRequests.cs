/*
 * Sends broker requests through the session and matches each to its reply by request id.
 * SendRequestAsync registers a completion source in pendingExecutions before sending, waits up to
 * 30 seconds, and removes the entry on every exit path. SendWithoutReplyAsync does the send; when
 * the broker rejects it, the pending order is marked resolved, its in-flight link dropped and
 * state saved.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    async Task<ProtoOAExecutionEvent> SendRequestAsync(int requestId, string command,
        object[] arguments, CancellationToken ct, Action? onSent)
    {
        // Continuations run asynchronously, so completing this source does not run the awaiting
        // caller inline on the completing thread.
        var responseSource = new TaskCompletionSource<ProtoOAExecutionEvent>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // A request id that is already pending is rejected instead of replacing the other caller's
        // waiter.
        if (!this.pendingExecutions.TryAdd(requestId, responseSource))
            throw new InvalidOperationException(Resources.Messages.Qs());
        try
        {
            await SendWithoutReplyAsync(requestId, command, arguments, ct, onSent)
                .ConfigureAwait(false);
            // WaitAsync throws TimeoutException after 30 seconds or OperationCanceledException on
            // ct.
            return await responseSource.Task.WaitAsync(TimeSpan.FromSeconds(30), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException || ex is TimeoutException
            || ex is OperationCanceledException)
        {
            // After these failures it is unknown whether the broker applied the request. Other
            // exceptions, including BrokerRequestException, pass through unchanged.
            throw new LiveBrokerMutationIndeterminateException(
                $"{Resources.Messages.QT()}{requestId}{Resources.Messages.Qt()}{ex.Message}{Resources.Messages.QU()}");
        }
        finally
        {
            // Runs on success, failure and timeout, so the id can be registered again.
            this.pendingExecutions.TryRemove(requestId, out _);
        }
    }

    async Task SendWithoutReplyAsync(int requestId, string command, object[] arguments,
        CancellationToken ct, Action? onSent)
    {
        try
        {
            // The final flag is true only when the command matches one resource string and this
            // id's pending order has a mutation matching another.
            Task sendTask = this.session.SendAsync(command, arguments, ct, onSent, command == Resources.Messages.Kn()
                && this.pendingOrders.TryGetValue(requestId, out var order)
                && order.Mutation == Resources.Messages.hm());
            await sendTask.ConfigureAwait(false);
        }
        catch (BrokerRequestException ex)
        {
            // Skipped when no pending order exists for this id.
            if (this.pendingOrders.TryGetValue(requestId, out var pending))
                this.pendingOrders[requestId] = pending with
                {
                    Unresolved = false,
                    Updated = DateTime.UtcNow.Ticks
                };
            // The request id doubles as the native order id here.
            this.orderLinkStore.RemoveInFlightByNativeOrderId((long)requestId);
            SaveState();
            // Tags the exception as definitely not submitted, then rethrows it with its original
            // stack.
            LiveBrokerExceptionData.MarkSubmissionNotSent(ex);
            throw;
        }
    }
}
