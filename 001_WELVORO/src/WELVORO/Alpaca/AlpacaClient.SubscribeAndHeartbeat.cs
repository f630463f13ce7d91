/*
 * Provides the Alpaca client's waiting helpers. Each reads shared connection state under a lock,
 * releases the lock before awaiting a signal or response task, and turns failures into exceptions.
 * SubscribeAsync compares the requested ticker, bar and depth sets with the client's current sets
 * under depthLock, waits once on authSignal, then checks again. The two order helpers log timeouts
 * and cancellation and wrap them in AlpacaApiException. RunHeartbeatAsync loops on connectedSignal
 * under stateLock until reconnecting ends or an error is recorded.
 */
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient :
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    // Waits until the session reports the requested ticker, bar and depth symbol sets as current.
    private async Task SubscribeAsync(IWebSocketConnection expectedSession, string[] tickers, string[] bars, string[] depth, CancellationToken cancellationToken)
    {
        // The same four guards run before and after the wait because accountId, the fault, the
        // authenticating flag or the stream connection can change while the lock is released. If
        // the connection has been replaced, expectedSession is stale and the call fails.
        Task subscribedTask;
        lock (depthLock)
        {
            string? currentAccountId = accountId;
            if (currentAccountId != null)
                throw new WebSocketStateException(Resources.Messages.Mc() + currentAccountId);
            if (faultException != null)
                throw new WebSocketException(Resources.Messages.MD() + faultException.Message, faultException);
            if (!isAuthenticating)
                throw new WebSocketException(Resources.Messages.Md());
            if (!ReferenceEquals(streamConnection, expectedSession))
                throw new WebSocketException(Resources.Messages.Md());
            // The current sets are copied to ordinally sorted arrays inside the lock, so the
            // comparison sees one consistent snapshot of all three sets.
            string[] currentTickers = activeTickers.Order(StringComparer.Ordinal).ToArray();
            string[] currentBars = barSymbols.Order(StringComparer.Ordinal).ToArray();
            string[] currentDepth = depthSymbols.Order(StringComparer.Ordinal).ToArray();
            if (AllArraysMatchIgnoreCase(tickers, currentTickers, bars, currentBars, depth, currentDepth))
                return;
            // Only the signal task is captured here. The await happens outside the lock because a
            // lock block cannot contain await, and this also lets other code holding depthLock
            // update the sets in the meantime.
            subscribedTask = authSignal.Task;
        }

        await subscribedTask.WaitAsync(cancellationToken).ConfigureAwait(false);

        lock (depthLock)
        {
            string? currentAccountId = accountId;
            if (currentAccountId != null)
                throw new WebSocketStateException(Resources.Messages.Mc() + currentAccountId);
            if (faultException != null)
                throw new WebSocketException(Resources.Messages.MD() + faultException.Message, faultException);
            if (!isAuthenticating)
                throw new WebSocketException(Resources.Messages.Md());
            if (!ReferenceEquals(streamConnection, expectedSession))
                throw new WebSocketException(Resources.Messages.Md());
            string[] currentTickers = activeTickers.Order(StringComparer.Ordinal).ToArray();
            string[] currentBars = barSymbols.Order(StringComparer.Ordinal).ToArray();
            string[] currentDepth = depthSymbols.Order(StringComparer.Ordinal).ToArray();
            // There is only one wait. If the sets still differ after the signal completes, the
            // call throws instead of waiting again.
            if (!AllArraysMatchIgnoreCase(tickers, currentTickers, bars, currentBars, depth, currentDepth))
                throw new WebSocketException(Resources.Messages.dk());
        }
    }

    // Bounds the wait for an order response by the heartbeat timeout.
    private async Task<OrderSnapshot> AwaitOrderResponse(Task<OrderSnapshot> responseTask, string operation, string logCategory, CancellationToken cancellationToken)
    {
        try
        {
            // heartbeatTimeout also serves as the response deadline: with 15 seconds, the wait
            // gives up after 15 seconds even if the caller's token is never cancelled.
            return await responseTask.WaitAsync(heartbeatTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            string message = Resources.Messages.ME() + operation + Resources.Messages.Me() + heartbeatTimeout.TotalSeconds.ToString(Resources.Messages.MF()) + Resources.Messages.Mf() + Resources.Messages.MG();
            LogFailure(logCategory, message, ex);
            throw new AlpacaApiException(message, ex, true);
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            // The filter limits this branch to the caller's own cancellation. An
            // OperationCanceledException coming from a cancelled responseTask itself passes
            // through unwrapped.
            string message = Resources.Messages.aa() + operation + Resources.Messages.Mg();
            LogFailure(logCategory, message, ex);
            throw new AlpacaApiException(message, ex, true);
        }
    }

    private async Task<OrderSnapshot> WaitForOrderUpdateAsync(OrderCompletionWaiter waiter, string operation, string logCategory, CancellationToken cancellationToken)
    {
        try
        {
            // Unlike AwaitOrderResponse, this adds no deadline of its own. Any timeout or
            // cancellation raised by the waiter is logged and wrapped, whether or not it came from
            // this token.
            return await waiter.WaitForOrderAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException)
        {
            string message = Resources.Messages.aa() + operation + Resources.Messages.MH();
            LogFailure(logCategory, message, ex);
            throw new AlpacaApiException(message, ex, true);
        }
    }

    // Waits while the client is reconnecting until the connection is signalled again.
    private async Task RunHeartbeatAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Task connectedTask;
            lock (stateLock)
            {
                // A recorded lastException is checked before the reconnect flag, so a failed
                // reconnect ends the loop with an exception rather than another wait.
                if (lastException != null)
                    throw new WebSocketException(Resources.Messages.Mh(), lastException);
                if (!isReconnecting)
                    return;
                // The loop rechecks state after every wake-up. If isReconnecting is true again, it
                // waits on whatever connectedSignal holds at that point.
                connectedTask = connectedSignal.Task;
            }

            await connectedTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
