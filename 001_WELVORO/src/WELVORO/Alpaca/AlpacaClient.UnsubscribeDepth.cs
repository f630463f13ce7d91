/*
 * Removes one depth subscription for a symbol and, separately, loads an order snapshot only once
 * that order is finished. LoadOrderForSymbolAsync returns a finished cached snapshot when there is
 * one; otherwise it requests the order over HTTP with retries and parses the reply.
 * UnsubscribeDepthAsync runs one caller at a time under unsubscribeGate. It trims the symbol's
 * subscription array, refreshes the stream, and clears depth state under depthLock once no entries
 * remain.
 */
using System.Net.Http;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : IDisposable,
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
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
    private async Task<OrderSnapshot?> LoadOrderForSymbolAsync(long orderId, string requestPath, CancellationToken cancellationToken)
    {
        AssetRequest request = new AssetRequest();
        request.AssetPath = requestPath;
        OrderSnapshot? cached = GetSnapshot(orderId);
        // An unfinished cached snapshot is not returned; it falls through to a fresh request.
        if (cached != null && IsOrderFinished(cached))
        {
            return cached;
        }
        ApiResponse response = await SendWithRetryAsync(new Func<HttpRequestMessage>(request.BuildAssetRequest), cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccess)
        {
            return null;
        }
        // A blank payload is replaced with the default message resource before parsing.
        string payload = string.IsNullOrWhiteSpace(response.Payload) ? Resources.Messages.DefaultPayload() : response.Payload;
        using JsonDocument document = JsonDocument.Parse(payload);
        OrderSnapshot? parsed = ParseOrder(document.RootElement, null, null, true);
        // A parsed order that is still open yields null, the same as a failed request.
        return parsed != null && IsOrderFinished(parsed) ? parsed : null;
    }

    public async Task UnsubscribeDepthAsync(long symbolId, CancellationToken cancellationToken = default(CancellationToken))
    {
        ObjectDisposedException.ThrowIf(this.isDisposed, this);
        await unsubscribeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An unknown symbol or an empty array is a no-op; the finally block still releases the
            // gate.
            if (!depthSubscriptions.TryGetValue(symbolId, out int[]? counts) || counts.Length == 0)
            {
                return;
            }
            // Each call drops the last element, so [a,b,c] becomes [a,b]. A single element removes
            // the key, which makes the ContainsKey check below false.
            if (counts.Length == 1)
            {
                depthSubscriptions.TryRemove(symbolId, out _);
            }
            else
            {
                depthSubscriptions[symbolId] = counts[..^1];
            }
            try
            {
                if (heartbeatLoopTask != null)
                {
                    await StartAsync(cancellationToken).ConfigureAwait(false);
                }
                if (!HasMarketDataSubscriptions)
                {
                    await ResubscribeAsync().ConfigureAwait(false);
                }
                lock (depthLock)
                {
                    if (!depthSubscriptions.ContainsKey(symbolId))
                    {
                        // Books and snapshots stay while the symbol is still listed in
                        // SymbolNamesById or OrderSymbolIds. The latest depth entry is dropped
                        // either way.
                        if (!SymbolNamesById.ContainsKey(symbolId) && !OrderSymbolIds.ContainsKey(symbolId))
                        {
                            depthBooks.Remove(symbolId);
                            depthSnapshots.Remove(symbolId);
                        }
                        latestDepthBySymbol.TryRemove(symbolId, out _);
                    }
                }
            }
            catch
            {
                // The original array is restored, so a failed call leaves the subscription count
                // unchanged; StopAsync then runs before the exception is rethrown.
                depthSubscriptions[symbolId] = counts;
                await StopAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            unsubscribeGate.Release();
        }
    }
}
