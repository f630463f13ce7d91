/*
 * Reads the futures exchange info into a list of symbols that are trading, with each symbol's
 * tick, lot step and minimum quantity rules. It also pages through aggregate trades for one symbol
 * over a time range. FetchSymbolsAsync parses the exchangeInfo response once and passes the same
 * root element to FillMissingRulesFromExchangeInfoAsync before it returns. GetAggregateTradesAsync
 * resolves the symbol first, then walks the range in one-hour windows, pages each window by trade
 * id, and yields trades in the order they are received.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using App.Serialization;
using Microsoft.Extensions.Logging;
using BinanceResources = global::Resources.BinanceResources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    public async Task<IReadOnlyList<BinanceSymbol>> FetchSymbolsAsync(CancellationToken cancellationToken = default)
    {
        using JsonDocument document = await SendRequestAsync(HttpMethod.Get, "/fapi/v1/exchangeInfo", null, false, cancellationToken).ConfigureAwait(false);
        JsonElement symbols = document.RootElement.GetProperty("symbols");
        var result = new List<BinanceSymbol>();
        foreach (JsonElement symbol in symbols.EnumerateArray())
        {
            string status = symbol.GetProperty("status").GetString() ?? string.Empty;
            // The status match ignores case. A missing or null status becomes empty, so that
            // symbol is dropped along with every other symbol that is not trading.
            if (!string.Equals(status, "TRADING", StringComparison.OrdinalIgnoreCase))
                continue;
            result.Add(new BinanceSymbol(
                (symbol.GetProperty("symbol").GetString() ?? string.Empty).ToUpperInvariant(),
                symbol.GetProperty("baseAsset").GetString() ?? string.Empty,
                symbol.GetProperty("quoteAsset").GetString() ?? string.Empty,
                status,
                ReadTickSize(symbol),
                ReadLotStepSize(symbol),
                ReadLotMinQuantity(symbol)));
        }
        // This runs after the loop so it sees every kept symbol, and while the document is still
        // undisposed.
        await FillMissingRulesFromExchangeInfoAsync(document.RootElement, result, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async IAsyncEnumerable<BinanceAggregateTrade> GetAggregateTradesAsync(string symbol, long startTimeUtcMs, long endTimeUtcMs, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        BinanceSymbol symbolInfo = await GetSymbolByNameAsync(symbol, cancellationToken).ConfigureAwait(false);
        long window = startTimeUtcMs;
        while (window <= endTimeUtcMs)
        {
            // The end bound is inclusive, so a window covers 3,600,000 ms. For example, a start of
            // 0 gives an end of 3,599,999, clamped to endTimeUtcMs.
            long windowEnd = Math.Min(endTimeUtcMs, window + 3599999L);
            long? fromId = null;
            while (true)
            {
                var query = new Dictionary<string, string>
                {
                    ["symbol"] = symbolInfo.Symbol,
                    ["limit"] = "1000"
                };
                // The first page of a window is bounded by startTime and endTime. Later pages send
                // only the next trade id under the resource-table key with no time bounds, so rows
                // past windowEnd can come back and are filtered below.
                if (fromId.HasValue)
                {
                    query[BinanceResources.StringTable.ResourceText275()] = fromId.Value.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    query["startTime"] = window.ToString(CultureInfo.InvariantCulture);
                    query["endTime"] = windowEnd.ToString(CultureInfo.InvariantCulture);
                }
                using JsonDocument document = await SendRequestAsync(HttpMethod.Get, "/fapi/v1/aggTrades", query, false, cancellationToken).ConfigureAwait(false);
                JsonElement rows = document.RootElement;
                long lastTradeId = -1;
                bool reachedWindowEnd = false;
                foreach (JsonElement row in rows.EnumerateArray())
                {
                    long tradeTimeUtcMs = row.GetInt64Property("T", 0L);
                    long tradeId = row.GetInt64Property("a", 0L);
                    // The first trade past windowEnd stops reading this page and ends paging for
                    // the window.
                    if (tradeTimeUtcMs > windowEnd)
                    {
                        reachedWindowEnd = true;
                        break;
                    }
                    if (tradeTimeUtcMs < window)
                        continue;
                    // Rows below the requested id are skipped, so a trade is not yielded twice.
                    if (fromId.HasValue && tradeId < fromId.Value)
                        continue;
                    lastTradeId = tradeId;
                    yield return new BinanceAggregateTrade(tradeId, tradeTimeUtcMs, row.GetDecimalProperty("p", 0m), row.GetDecimalProperty("q", 0m), row.GetBooleanProperty("m", false));
                }
                // Paging stops when the window end is reached, when a page yields no trade, or
                // when a page holds fewer rows than the 1000 limit.
                if (reachedWindowEnd || lastTradeId < 0 || rows.GetArrayLength() < 1000)
                    break;
                // The checked addition throws OverflowException instead of wrapping at
                // long.MaxValue.
                fromId = checked(lastTradeId + 1L);
            }
            // The next window starts one millisecond after windowEnd. Once that passes
            // endTimeUtcMs, the outer loop exits.
            window = checked(Math.Min(endTimeUtcMs, window + 3599999L) + 1L);
        }
    }

}
