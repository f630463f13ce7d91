/*
 * Handles two recovery tasks for the Binance client: reconnecting lost market streams with a
 * growing delay between attempts, and rebuilding order-tracking dictionaries from stored ownership
 * records. After a reconnect succeeds, it requests depth again for each symbol in depthBooks.
 * Restoration puts every record into streamsByKey, but fills the other lookups only for records
 * that are unresolved or carry a native order id.
 */
using WELVORO.Core.LiveBroker;
using App.Serialization;
using Resources;

namespace WELVORO.Binance;

/// <summary>Binance implementation of the functionality WELVORO uses from cTrader.</summary>
public sealed partial class BinanceClient : ILiveBrokerTimeInForceCapability, ILiveBrokerAccountValuesSource, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerExecutionInventoryAdjustmentSource, ILiveBrokerTradePrintStream, ILiveBrokerDepthStream, IDisposable
{
    // Reconnects the market streams with an exponential back-off capped at 30 seconds,
    // then requests a fresh depth snapshot for every tracked book.
    private async Task ReconnectMarketStreamsAsync()
    {
        var attempt = 0;
        while (!isClosed && HasMarketSubscriptions && !MarketStreamsConnected)
        {
            try
            {
                // The delay doubles with each attempt: attempt 0 waits 1s and attempt 3 waits 8s;
                // from attempt 5 on the power is 32s, which is clamped to 30s.
                var delay = TimeSpan.FromSeconds(Math.Min(30d, Math.Pow(2d, Math.Min(attempt, 5))));
                await Task.Delay(delay, cancellationSource.Token).ConfigureAwait(false);
                await ConnectMarketStreamsSerializedAsync(cancellationSource.Token).ConfigureAwait(false);
                foreach (var symbolId in depthBooks.Keys)
                    await SendDepthRequestAsync(symbolId, cancellationSource.Token, false).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
            }
            // Any other failure is swallowed and the loop tries again with a longer delay. It
            // stops once the client is closed, has no subscriptions, or is connected.
            attempt++;
        }
    }

    // Rebuilds the in-memory order lookups from the persisted ownership records.
    private async Task RestoreOrderOwnershipAsync(CancellationToken cancellationToken)
    {
        var ownerships = await OrderOwnershipStore.LoadAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var ownership in ownerships)
        {
            streamsByKey[ownership.ClientOrderId] = ownership;
            if (!ownership.Unresolved && !ownership.NativeOrderId.HasValue)
                continue;

            var symbolMatches = symbolsById.TryGetValue(ownership.SymbolId, out var symbol)
                                && symbol.Symbol == ownership.Symbol;
            // An unresolved record whose symbol id is unknown, or maps to a different symbol,
            // aborts the whole restore.
            if (ownership.Unresolved && !symbolMatches)
                throw new BinanceApiException(StringTable.ResourceText383(), 0, 0, null, false, null);

            clientOrderSymbols[ownership.ClientOrderId] = (ownership.Label, ownership.Comment);
            if (symbolMatches)
                processedExecutionIds[ownership.SymbolId] = 0;

            if (ownership.NativeOrderId is long nativeOrderId)
            {
                // The key comes from the symbol and the native id, so pendingExecutions and
                // orderLabels share one entry per native order.
                var id = StableId(StringTable.ResourceText56() + ownership.Symbol + StringTable.ResourceText58() + nativeOrderId);
                pendingExecutions[id] = (ownership.Symbol, nativeOrderId);
                orderLabels[id] = (ownership.Label, ownership.Comment);
            }

            // Unresolved records stay keyed by client order id, and resolved ones are dropped from
            // that map.
            if (ownership.Unresolved)
                orderIdsByClientId[ownership.ClientOrderId] = ownership.SymbolId;
            else
                orderIdsByClientId.TryRemove(ownership.ClientOrderId, out _);
        }
    }
}
