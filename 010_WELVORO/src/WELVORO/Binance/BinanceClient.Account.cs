/*
 * Refreshes the client's cached account balances and positions from a REST request, and reads
 * whole JSON messages from a WebSocket. RefreshAccountAsync records lastDepthSequence before the
 * request and compares it again under adjustmentLock before writing anything, so a snapshot that
 * overlapped a sequence change is thrown away rather than applied. balancesByAsset,
 * positionsBySymbol, averagePriceBySymbolId and accountValuesUtc are shared state guarded by that
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using App.Serialization;
using StringTable = global::Resources.BinanceResources.StringTable;

namespace WELVORO.Binance;

public sealed partial class BinanceClient :
    ILiveBrokerAccountValuesSource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerDepthStream,
    ILiveBrokerTradePrintStream,
    ILiveBrokerTimeInForceCapability,
    ILiveBrokerExecutionInventoryAdjustmentSource
{
    public async Task RefreshAccountAsync(CancellationToken ct, bool forceRefresh)
    {
        long sequence;
        // Taking the sequence under the same lock used for the later check lets a change made
        // during the request be detected.
        lock (adjustmentLock)
        {
            sequence = lastDepthSequence;
        }

        using var payload = await SendRequestAsync(HttpMethod.Get, StringTable.ResourceText267(), new Dictionary<string, string>
        {
            [StringTable.ResourceText270()] = StringTable.ResourceText271()
        }, true, ct).ConfigureAwait(false);
        // A missing flag counts as true, so only an explicit false fails the refresh.
        if (!JsonElementExtensions.GetBooleanProperty(payload.RootElement, StringTable.ResourceText342(), true))
        {
            throw new BinanceApiException(StringTable.ResourceText343(), 0, 0, null, false, null);
        }

        var balances = payload.RootElement.GetProperty(StringTable.ResourceText272());
        var parsed = balances.EnumerateArray()
            .Select(BinanceBalance.FromElement)
            .ToArray();

        lock (adjustmentLock)
        {
            // Nothing is applied when the sequence moved during the request. Without forceRefresh,
            // the refresh is also rejected unless faultRaised is set.
            if (sequence != lastDepthSequence || (!forceRefresh && !faultRaised))
            {
                throw new BinanceApiException(StringTable.ResourceText344(), 0, 0, null, false, null);
            }

            balancesByAsset.Clear();
            foreach (var balance in parsed)
            {
                balancesByAsset[balance.Asset] = balance;
            }

            accountValuesUtc = clock();
            // Without forceRefresh, only the balances and timestamp change. Positions and average
            // prices are left as they were.
            if (!forceRefresh)
            {
                return;
            }

            foreach (var symbol in symbolsById.Values)
            {
                var currentTotal = balancesByAsset.TryGetValue(symbol.BaseAsset, out var current) ? current.Total : decimal.Zero;
                // A missing position and a missing balance both count as zero. For example, a
                // position of 1.5 against a new total of 2.0 drops that symbol's average price,
                // while 0 against an absent asset keeps it.
                if (positionsBySymbol.GetValueOrDefault(symbol.BaseAsset) != currentTotal)
                {
                    averagePriceBySymbolId.TryRemove(symbol.SymbolId, out _);
                }
            }

            // Positions are rebuilt only after the comparison above, which needs the previous
            // values.
            positionsBySymbol.Clear();
            foreach (var balance in parsed)
            {
                positionsBySymbol[balance.Asset] = balance.Total;
            }
        }
    }

    private static async Task<JsonDocument> ReceiveJsonAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // Frames are read 16 KiB at a time and appended to the stream until EndOfMessage.
        var buffer = new byte[16384];
        using var stream = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            // A close frame ends the read with an exception, so callers never get a partial or
            // empty document.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new InvalidDataException(StringTable.ResourceText346());
            }

            stream.Write(buffer, 0, result.Count);
            // Once the accumulated message passes 4 MiB, reading stops with an IOException instead
            // of buffering further.
            if (stream.Length > 4194304L)
            {
                throw new IOException(StringTable.ResourceText345());
            }

            if (result.EndOfMessage)
            {
                return JsonDocument.Parse(stream.ToArray());
            }
        }
    }
}
