/*
 * Fetches tick data for one symbol and quote type between two Unix-millisecond bounds by paging
 * backward from the upper bound. Each response is checked against the configured account and
 * converted by ExtractTickPairs into (FromMs, ToMs) pairs. The cursor then moves down to just past
 * the first pair's start. Pages are collected newest-first, then reversed and flattened into one
 * list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Trading;
using Google.Protobuf;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private async Task<List<(long FromMs, long ToMs)>> GetTickDataPageAsync(
        long symbolId,
        ProtoOAQuoteType quoteType,
        long fromUnixMs,
        long toUnixMs,
        Func<int> getGapChunkSizeMs,
        CancellationToken cancellationToken)
    {
        // Each entry holds one page's pairs, in the order the pages were fetched.
        var ranges = new List<List<(long FromMs, long ToMs)>>();

        // Checked arithmetic throws OverflowException instead of wrapping when toUnixMs is
        // long.MaxValue.
        long cursor = checked(toUnixMs + 1);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // This is read again for every page, and in this method it is used only in the log
            // messages.
            int gapChunkSizeMs = getGapChunkSizeMs();

            logger?.LogDebug(StringTable.CachedString748(),
                gapChunkSizeMs,
                DateTimeOffset
                    .FromUnixTimeMilliseconds(fromUnixMs)
                    .UtcDateTime
                    .ToString(StringTable.CachedString749()),
                DateTimeOffset
                    .FromUnixTimeMilliseconds(cursor)
                    .UtcDateTime
                    .ToString(StringTable.CachedString749()));

            var req = new ProtoOAGetTickDataReq
            {
                CtidTraderAccountId = configuration.AccountId,
                SymbolId = symbolId,
                Type = quoteType,
                FromTimestamp = fromUnixMs,
                ToTimestamp = cursor
            };

            var res = await SendAsync<ProtoOAGetTickDataRes>(
                req,
                ProtoOAPayloadType.ProtoOaGetTickdataReq,
                cancellationToken,
                15,
                3);

            // A response for a different account ends the whole fetch with InvalidDataException.
            if (res.CtidTraderAccountId != configuration.AccountId)
                throw new InvalidDataException(StringTable.CachedString750() + res.CtidTraderAccountId + StringTable.CachedString751() +
                    StringTable.CachedString752() + configuration.AccountId + StringTable.StringEntry101());

            logger?.LogDebug(StringTable.CachedString753(),
                gapChunkSizeMs,
                res.TickData.Count,
                res.HasMore);

            if (res.TickData.Count == 0)
            {
                // An empty page that still claims more data would give no timestamp to move the
                // cursor by, so it is treated as invalid.
                if (res.HasMore)
                    throw new InvalidDataException(StringTable.CachedString754());

                ranges.Add(new List<(long FromMs, long ToMs)>());

                break;
            }

            var tickData = ExtractTickPairs(res, fromUnixMs, cursor);

            if (!res.HasMore)
            {
                ranges.Add(tickData);

                break;
            }

            long lastReturnedMs = tickData[0].Item1;

            long nextTimestampToIngest = checked(lastReturnedMs + 1);
            // This guards against a loop that never ends. For example, with the cursor at 1001, a
            // first pair starting at 500 moves it to 501, but a first pair starting at 1000 gives
            // 1001, which does not move it, so this throws.
            if (nextTimestampToIngest >= cursor)
                throw new InvalidDataException(StringTable.CachedString755() + StringTable.CachedString756() + lastReturnedMs + StringTable.StringEntry101());

            // Pairs sharing the first pair's timestamp are dropped here because the next request,
            // ending at that timestamp plus one, fetches them again.
            var page = tickData.Where(t => t.Item1 > lastReturnedMs).ToList();

            if (page.Count > 0)
            {
                ranges.Add(page);
            }

            cursor = nextTimestampToIngest;
        }

        // Reversing the pages puts the oldest page first before they are joined.
        ranges.Reverse();

        var ret = new List<(long FromMs, long ToMs)>(ranges.Sum(r => r.Count));

        foreach (var range in ranges)
        {
            ret.AddRange(range);
        }

        return ret;
    }
}
