/*
 * Releases market-data stream references for a set of symbols, and checks per symbol whether an
 * order may be sent. ApplySubscriptionAsync holds depthLock then marketLock while it sends a
 * command over each stream's shard socket and then updates the shared counts in
 * marketSubscriptions and clientOrderIds. ProcessSymbolAsync throws exceptions marked as not sent,
 * so callers can tell that no order left the client.
 */
using System.Net.Http;
using System.Net.WebSockets;
using WELVORO.Core.LiveBroker;
using App.Serialization;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    private async Task ApplySubscriptionAsync(IEnumerable<long> symbolIds, string suffix, CancellationToken ct, Action? callback)
    {
        // Duplicate ids collapse to one stream name, so each stream loses at most one reference
        // per call.
        var streams = symbolIds.Distinct().Select(id => RequireSymbol(id).Symbol.ToLowerInvariant() + suffix).ToArray();
        await depthLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await marketLock.WaitAsync(ct).ConfigureAwait(false);
            HashSet<ClientWebSocket> sockets = [];
            try
            {
                foreach (var stream in streams)
                {
                    ct.ThrowIfCancellationRequested();
                    // Only a stream on its last reference gets the command. With count 2 nothing
                    // is sent and the second loop lowers the count to 1. With count 1 the command
                    // is sent and the entry is removed.
                    if (!marketSubscriptions.TryGetValue(stream, out var references) || references > 1) continue;
                    var socket = GetShardSocket(clientOrderIds.GetValueOrDefault(stream));
                    // A closed or missing socket is skipped, but the second loop still drops the
                    // stream's entries.
                    if (socket != null && socket.State == WebSocketState.Open)
                    {
                        sockets.Add(socket);
                        await SendCommandAsync(StringTable.ResourceText397(), [stream], ct, socket).ConfigureAwait(false);
                    }
                }
                // Counts change only after every send succeeded, so a failed or cancelled send
                // leaves them untouched.
                foreach (var stream in streams)
                {
                    if (!marketSubscriptions.TryGetValue(stream, out var count)) continue;
                    if (count > 1)
                        marketSubscriptions[stream] = count - 1;
                    else
                    {
                        marketSubscriptions.TryRemove(stream, out _);
                        clientOrderIds.TryRemove(stream, out _);
                    }
                }
                // The callback runs while both locks are still held.
                callback?.Invoke();
            }
            catch
            {
                // Sockets that were sent a command and are judged stale are aborted before the
                // exception is rethrown.
                foreach (var socket in sockets)
                    if (IsStaleSocket(socket))
                        socket.Abort();
                throw;
            }
            finally { marketLock.Release(); }
        }
        finally { depthLock.Release(); }
    }

    private async Task ProcessSymbolAsync(BinanceSymbol symbol, CancellationToken ct, ProtoOATradeSide side)
    {
        using var response = await SendRequestAsync(HttpMethod.Get, StringTable.ResourceText398(), new Dictionary<string, string> { [StringTable.ResourceText54()] = symbol.Symbol }, true, ct).ConfigureAwait(false);
        if (!response.RootElement.TryGetProperty(StringTable.ResourceText399(), out var balances)) throw LiveBrokerExceptionData.MarkSubmissionNotSent(new BinanceApiException(StringTable.ResourceText400(), 0, 0, null, false, null));
        // When both flags are set, the asset in the string property must be the symbol's base or
        // quote asset.
        if (JsonElementExtensions.GetBooleanProperty(balances, StringTable.ResourceText401(), false) && JsonElementExtensions.GetBooleanProperty(balances, StringTable.ResourceText402(), false) && JsonElementExtensions.GetStringProperty(balances, StringTable.ResourceText403(), StringTable.ResourceText26()) != symbol.BaseAsset && JsonElementExtensions.GetStringProperty(balances, StringTable.ResourceText403(), StringTable.ResourceText26()) != symbol.QuoteAsset) throw LiveBrokerExceptionData.MarkSubmissionNotSent(new NotSupportedException(StringTable.ResourceText404()));
        // For sells, the asset must be the base asset, so a quote-asset value lets buys pass and
        // rejects sells.
        if (side == ProtoOATradeSide.Sell && JsonElementExtensions.GetBooleanProperty(balances, StringTable.ResourceText401(), false) && JsonElementExtensions.GetBooleanProperty(balances, StringTable.ResourceText402(), false) && JsonElementExtensions.GetStringProperty(balances, StringTable.ResourceText403(), StringTable.ResourceText26()) != symbol.BaseAsset) throw LiveBrokerExceptionData.MarkSubmissionNotSent(new NotSupportedException(StringTable.ResourceText405()));
    }
}
