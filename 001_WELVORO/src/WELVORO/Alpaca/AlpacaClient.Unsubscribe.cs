/*
 * Drops symbol ids from the tracked market-data map and, when a heartbeat loop exists, refreshes
 * the live stream. One semaphore serializes unsubscribe calls; a non-cancellation failure puts the
 * removed names back and stops the stream before rethrowing.
 */
using System.Runtime.ExceptionServices;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource,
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
    /// <summary>
    /// Removes the given symbols from the tracked market-data set and refreshes the
    /// live stream. Unexpected failures restore the removed symbols, stop the
    /// stream and rethrow.
    /// </summary>
    public async Task UnsubscribeAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        // Ids of zero or below and duplicates are discarded, so [5, 5, -1, 7] becomes [5, 7]; an
        // empty result returns before taking the gate.
        var distinctIds = symbolIds.Where(static id => id > 0).Distinct().ToArray();
        if (distinctIds.Length == 0)
        {
            return;
        }

        // The finally block releases this gate on every exit path, including the early return and
        // the rethrow.
        await unsubscribeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var removed = new List<KeyValuePair<long, string>>();
            foreach (var symbolId in distinctIds)
            {
                // Only ids actually present are recorded, so a rollback restores exactly what this
                // call removed.
                if (SymbolNamesById.TryRemove(symbolId, out var symbolName))
                {
                    removed.Add(new KeyValuePair<long, string>(symbolId, symbolName));
                }
            }

            // Without a heartbeat loop there is no stream to refresh, so only the symbol
            // bookkeeping is updated.
            if (heartbeatLoopTask is null)
            {
                RemoveSymbols(removed.Select(static pair => pair.Key), Array.Empty<long>());
                return;
            }

            // 0 means success, 1 means websocket cancellation, and 2 means any other exception.
            var failureKind = 0;
            Exception? failure = null;
            try
            {
                await StartAsync(cancellationToken).ConfigureAwait(false);
                if (!HasMarketDataSubscriptions)
                {
                    await ResubscribeAsync().ConfigureAwait(false);
                }

                RemoveSymbols(removed.Select(static pair => pair.Key), Array.Empty<long>());
            }
            catch (WebSocketCanceledException ex)
            {
                failure = ex;
                failureKind = 1;
            }
            catch (Exception ex)
            {
                failure = ex;
                failureKind = 2;
            }

            // A cancellation is swallowed and the removed names stay out of the map. If
            // subscriptions remain, the stream is resubscribed and the removal is repeated.
            if (failureKind == 1)
            {
                if (HasMarketDataSubscriptions)
                {
                    await ResubscribeAsync().ConfigureAwait(false);
                    RemoveSymbols(removed.Select(static pair => pair.Key), Array.Empty<long>());
                }

                return;
            }

            if (failureKind != 2)
            {
                return;
            }

            foreach (var pair in removed)
            {
                // TryAdd leaves any entry added meanwhile untouched instead of overwriting it.
                SymbolNamesById.TryAdd(pair.Key, pair.Value);
            }

            await StopAsync().ConfigureAwait(false);
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            ExceptionDispatchInfo.Capture(failure!).Throw();
        }
        finally
        {
            unsubscribeGate.Release();
        }
    }
}
