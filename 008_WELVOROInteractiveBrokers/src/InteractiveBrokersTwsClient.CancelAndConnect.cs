/*
 * Cancels orders over the TWS session and checks the connection first. CancelOrderAsync connects,
 * takes the session gate and a per-key semaphore, marks the order's pending record as unresolved
 * with its current quantity, saves state, and only then sends the cancel request.
 * ProcessExitCleanupAsync does the same marking and sending without taking either lock, and turns
 * a rejected result into an exception. ConnectAsync rejects use after disposal, connects the
 * session, and checks that the account matches the demo/live setting and is present.
 */
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient :
    ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    IDisposable,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate,
    ILiveBrokerTradePrintStream
{
    public async Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken cancellationToken = default)
    {
        // Connecting first means the account checks in ConnectAsync run before any pending record
        // is changed.
        await ConnectAsync(cancellationToken).ConfigureAwait(false);

        using (var subscription = await session.AcquireGateAsync(cancellationToken).ConfigureAwait(false))
        {
            // The semaphore is keyed by cacheFilePath, not by order id, so all cancels sharing
            // that path run one at a time.
            var accountLock = symbolGates.GetOrAdd(cacheFilePath, _ => new SemaphoreSlim(1, 1));
            await accountLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Awaited before the lookup; its returned value is not used here.
                await GetOpenDealIdsAsync(cancellationToken).ConfigureAwait(false);

                var order = FindOrderById(orderId);
                // The record is marked Unresolved and saved before sending, so the stored state
                // shows an in-flight cancel even if the send then fails.
                var record = pendingOrders[order.NativeId] with
                {
                    Quantity = order.Quantity,
                    Unresolved = true,
                    Updated = DateTime.UtcNow.Ticks,
                    Mutation = Resources.Messages.Ic()
                };
                pendingOrders[order.NativeId] = record;
                SaveState();

                return await SendRequestAsync(
                    order.NativeId,
                    Resources.Messages.KO(),
                    new object[] { order.NativeId, TwsObject.Of() },
                    cancellationToken,
                    null).ConfigureAwait(false);
            }
            finally
            {
                // Releasing in finally keeps the semaphore from staying held when the lookup, save
                // or send throws.
                accountLock.Release();
            }
        }
    }

    /// <summary>
    /// Takes neither the session gate nor the semaphore itself.
    /// </summary>
    private async Task ProcessExitCleanupAsync(int orderId, CancellationToken cancellationToken)
    {
        var order = FindOrderById(orderId);
        var record = pendingOrders[orderId] with
        {
            Quantity = order.Quantity,
            Unresolved = true,
            Mutation = Resources.Messages.Ic(),
            Updated = DateTime.UtcNow.Ticks
        };
        pendingOrders[orderId] = record;
        SaveState();

        var result = await SendRequestAsync(
            orderId,
            Resources.Messages.KO(),
            new object[] { orderId, TwsObject.Of() },
            cancellationToken,
            null).ConfigureAwait(false);

        // Only OrderRejected throws, using ErrorCode as the message; any other execution type
        // returns normally.
        if (result.ExecutionType == ProtoOAExecutionType.OrderRejected)
            throw new InvalidOperationException(result.ErrorCode);
    }

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        await session.ConnectAsync(cancellationToken).ConfigureAwait(false);

        // Whether the code starts with the prefix must equal IsDemo: with IsDemo true, a code
        // lacking the prefix throws, and with IsDemo false, a code having it throws.
        if (AccountCode.StartsWith(Resources.Messages.pm(), StringComparison.Ordinal) != configuration.IsDemo)
            throw new InvalidOperationException(Resources.Messages.pN());

        // The error text includes the TWS client id and the account code.
        if (!HasAccount)
            throw new InvalidOperationException(
                $"{Resources.Messages.pn()}{configuration.TwsClientId}{Resources.Messages.pO()}{AccountCode}{Resources.Messages.po()}");
    }
}
