/*
 * Streams tick data for an account and quote type over an inclusive millisecond Unix range by
 * splitting it into consecutive week-long chunks, fetching each through GetTickDataPageAsync and
 * yielding its ticks in order. A FetchContext, whose Next method is handed to the page fetcher,
 * counts page requests so the closing debug log can report requests and ticks yielded.
 */
using System.Runtime.CompilerServices;
using Localization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    // ── Tick data ─────────────────────────────────────────────────────────

    /// <summary>
    /// Counts the page requests of one tick-data stream for its closing log line.
    /// </summary>
    private sealed class FetchContext
    {
        public int RequestCount;

        public int Next() => ++RequestCount;
    }

    /// <summary>
    /// Stream tick data for a time range, requested in chunks of at most one week.
    /// </summary>
    public async IAsyncEnumerable<(long, long)> GetTickDataAsync(
        long accountId,
        ProtoOAQuoteType quoteType,
        long rangeStart,
        long rangeEnd,
        [EnumeratorCancellation] CancellationToken cancelToken = default)
    {
        var context = new FetchContext();
        ValidateRange(rangeStart, rangeEnd, StringTable.CachedString797());
        if (rangeEnd >= 2147483646000L)
            throw new ArgumentOutOfRangeException(StringTable.LoadString392(), rangeEnd, StringTable.CachedString798());

        await RunAsync(cancelToken);

        logger?.LogDebug(StringTable.CachedString799(),
            quoteType,
            DateTimeOffset.FromUnixTimeMilliseconds(rangeStart).UtcDateTime.ToString(StringTable.CachedString800()),
            DateTimeOffset.FromUnixTimeMilliseconds(rangeEnd).UtcDateTime.ToString(StringTable.CachedString800()));

        context.RequestCount = 0;
        long index = 0;
        long cursor = rangeStart;
        while (cursor <= rangeEnd)
        {
            cancelToken.ThrowIfCancellationRequested();

            // One week in milliseconds per request.
            long chunkEnd = Math.Min(rangeEnd, checked(cursor + 604800000L - 1L));
            var page = await GetTickDataPageAsync(accountId, quoteType, cursor, chunkEnd, context.Next, cancelToken);

            foreach (var tick in page)
            {
                index++;
                yield return tick;
            }

            // Stopping at the final chunk avoids advancing past rangeEnd; for example, range 0 to
            // 1,209,599,999 gives chunks 0 to 604,799,999 and 604,800,000 to 1,209,599,999, then
            // breaks.
            if (chunkEnd == rangeEnd)
                break;

            // Chunk ends are inclusive, so the next chunk starts one millisecond later and no
            // millisecond is requested twice.
            cursor = checked(chunkEnd + 1L);
        }

        logger?.LogDebug(StringTable.CachedString801(), quoteType, context.RequestCount, index);
    }
}
