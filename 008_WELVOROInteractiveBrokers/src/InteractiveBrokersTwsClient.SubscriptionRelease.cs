/*
 * Drops live subscriptions while holding connectLock, so these calls run one at a time with any
 * other code that takes that lock. One path removes every market-data state matching a set of
 * symbol ids. The other decrements a reference count on a callback entry and removes it only when
 * the count reaches zero. Local state is always removed, but the session message carrying the
 * request id is sent only while the session is connected.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using WELVORO.Core.Contracts;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
namespace WELVORO.InteractiveBrokers;
/// <summary>
/// Interactive Brokers TWS protocol client.
/// </summary>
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
    public async Task CancelSubscriptionsAsync(IEnumerable<long> subscriptions,
        CancellationToken cancellationToken)
    {
        // The incoming values are matched against SymbolId, and the set collapses duplicates. An
        // empty sequence matches nothing, so nothing is removed or sent.
        var symbolIds = subscriptions.ToHashSet();
        await connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var request in marketDataStates.Values
                .Where(request => symbolIds.Contains(request.SymbolId)))
            {
                // Removal happens even when the session is disconnected, so a later reconnect will
                // not find this entry.
                marketDataStates.TryRemove(request.RequestId, out _);
                if (session.IsConnected)
                    await session.SendAsync(Resources.Messages.HS(),
                        new object[] { request.RequestId },
                        cancellationToken,
                        null,
                        false).ConfigureAwait(false);
            }
        }
        finally
        {
            connectLock.Release();
        }
    }

    public async Task ReleaseSubscriptionAsync(long symbolId,
        CancellationToken cancellationToken)
    {
        await connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // If several entries share the symbol, only the first one enumerated is decremented. A
            // missing symbol is a silent no-op.
            var request = callbacksByRequestId.Values.FirstOrDefault(value =>
                value.SymbolId == symbolId);
            if (request == null)
                return;
            // For example, References 2 becomes 1 and the method returns. A later call takes it to
            // 0, which removes the entry and sends the message.
            request.References--;
            if (request.References > 0)
                return;
            callbacksByRequestId.TryRemove(request.RequestId, out _);
            if (session.IsConnected)
                await session.SendAsync(Resources.Messages.Kh(),
                    new object[] { request.RequestId },
                    cancellationToken,
                    null,
                    false).ConfigureAwait(false);
        }
        finally
        {
            connectLock.Release();
        }
    }
}
