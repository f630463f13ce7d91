/*
 * Gives the caller exclusive use of the web gateway conversation by taking an in-process semaphore
 * for the conversation key and then a cross-process file lock. Both are returned together as one
 * disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private async Task<IDisposable> AcquireWebGatewayConversationLockTransferAsync(CancellationToken cancellationToken)
    {
        string conversationKey = WebGatewayConversationKey;
        // Rejects the call when the current request scope already equals the key, since the
        // single-slot semaphore is not reentrant.
        if (CurrentRequestScope.Value == conversationKey)
        {
            throw new InvalidOperationException(Resources.Messages.ConversationLockAlreadyHeld());
        }

        // There is one shared semaphore per key for the whole process, with one slot.
        System.Threading.SemaphoreSlim semaphoreSlim = ScopeGates.GetOrAdd(conversationKey, (string conversationKey) => new SemaphoreSlim(1, 1));
        await semaphoreSlim.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The file lock is requested only after the semaphore is held, so only one caller per
            // key in this process contends for it.
            WELVORO.Core.Concurrency.CrossProcessFileLock crossProcessFileLock = await WELVORO.Core.Concurrency.CrossProcessFileLock.AcquireUntilAvailableAsync(WebGatewayConversationLockDirectory, conversationKey, cancellationToken).ConfigureAwait(false);
            IDisposable releaseBrokerBridgeOnDispose = new ConversationLockRelease(semaphoreSlim, crossProcessFileLock);
            return releaseBrokerBridgeOnDispose;
        }

        catch
        {
            // If the file lock wait is cancelled or fails, the semaphore slot is freed so later
            // callers are not blocked.
            semaphoreSlim.Release();
            throw;
        }
    }
}
