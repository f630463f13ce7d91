/*
 * Releases a crypto market data lease by unsubscribing each depth symbol, then each trade-print
 * symbol, and keeps going when an unsubscribe throws. After a failed unsubscribe, that symbol's
 * local subscription count is still reduced while holding unsubscribeGate. If any step failed, a
 * warning is logged with the captured exception. Subscriptions are then re-established, and the
 * client disconnects if market data subscriptions remain afterwards.
 */
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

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
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent,ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    public async Task ReleaseCryptoMarketDataLeaseAsync(
        IReadOnlyCollection<long> depthSymbolIds,
        IReadOnlyCollection<long> tradeSymbolIds)
    {
        // Keeps only the latest exception, since each catch overwrites it. A non-null value at the
        // end triggers the recovery path.
        Exception? failure = null;

        foreach (var symbolId in depthSymbolIds)
        {
            try
            {
                // The method takes no token, so each unsubscribe runs without cancellation.
                await UnsubscribeDepthAsync(symbolId, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                failure = ex;

                await unsubscribeGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (depthSubscriptions.TryGetValue(symbolId, out var counts))
                    {
                        // The per-symbol array is shortened by one element per release. For
                        // example, three entries become two, while a single entry removes the
                        // symbol entirely.
                        if (counts.Length <= 1)
                            depthSubscriptions.TryRemove(symbolId, out _);
                        else
                            depthSubscriptions[symbolId] = counts[..^1];
                    }
                }
                finally
                {
                    unsubscribeGate.Release();
                }
            }
        }

        foreach (var symbolId in tradeSymbolIds)
        {
            try
            {
                await UnsubscribeTradePrintsAsync(symbolId, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                failure = ex;

                await unsubscribeGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The trade-print counterpart of the depth bookkeeping above.
                    DecrementSubscription(symbolId);
                }
                finally
                {
                    unsubscribeGate.Release();
                }
            }
        }

        if (failure is null)
            return;

        logger?.LogWarning(failure, Resources.Messages.Lu());

        // The disconnect check runs after resubscribing, so it sees the state that resubscription
        // leaves behind.
        await ResubscribeAsync().ConfigureAwait(false);

        if (HasMarketDataSubscriptions)
            await DisconnectAsync().ConfigureAwait(false);
    }
}
