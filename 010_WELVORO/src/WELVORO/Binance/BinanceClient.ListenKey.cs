/*
 * Keeps a listen key alive by sending an authenticated PUT every 20 minutes, for as long as the
 * client is open and the given socket is still marketSocket2. A failed renewal aborts that socket.
 * It also maps exchange symbols to their positive numeric ids.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using Resources;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    private async Task MaintainListenKeyAsync(string listenKey, ClientWebSocket socket)
    {
        try
        {
            // The loop ends once the client closes or marketSocket2 is replaced, so the renewal
            // task for a replaced socket stops on its own.
            while (!isClosed && socket == marketSocket2)
            {
                await Task.Delay(TimeSpan.FromMinutes(20), cancellationSource.Token).ConfigureAwait(false);
                HttpRequestMessage? request = null;
                try
                {
                    request = new HttpRequestMessage(HttpMethod.Put, StringTable.ResourceText332() + Uri.EscapeDataString(listenKey));
                    request.Headers.TryAddWithoutValidation(StringTable.ResourceText333(), apiConfiguration.ApiKey);
                    using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationSource.Token).ConfigureAwait(false);
                    // A rejected renewal aborts the socket and ends the task without retrying.
                    if (!response.IsSuccessStatusCode)
                    {
                        socket.Abort();
                        return;
                    }
                }
                finally
                {
                    request?.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any other failure, such as a network error, also aborts the socket; cancellation
            // through cancellationSource ends quietly.
            socket.Abort();
        }
    }

    public async Task<IReadOnlyDictionary<string, long>> GetExchangeSymbolIdsAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<BinanceSymbol> symbols = await GetSymbolsAsync(cancellationToken).ConfigureAwait(false);
        // Symbols with a SymbolId of zero or less are dropped. Keys compare case-insensitively, so
        // two symbols that differ only by case make ToDictionary throw.
        return symbols
            .Where(s => s.SymbolId > 0)
            .ToDictionary(s => s.Symbol, s => s.SymbolId, StringComparer.OrdinalIgnoreCase);
    }
}
