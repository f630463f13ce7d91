/*
 * Fetches aggregate bars for a symbol from a paged REST endpoint, either directly for a time range
 * or day by day through a refresh path. The detailed method builds the request path from the
 * symbol, multiplier, timespan and formatted bounds, then streams elements from
 * RestClient.EnumerateElements. It filters, validates and deduplicates each element by timestamp,
 * then sorts the result. The refresh method shares one DownloadRequest across per-day ChunkRequest
 * objects. Each day is offered to ProcessDayAsync first, and only days whose chunk is not marked
 * done are fetched through the detailed method.
 */
using System.Globalization;
using System.Text.Json;
using Archive;
using WELVORO.Core.MarketData;
using WELVORO.Massive.Models;
using Messages = Resources.Messages;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<List<MassiveAggregateBar>> GetAggregateBarsDetailedAsync(
        string symbol,
        string timespan,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken,
        int multiplier,
        bool adjusted,
        bool descending,
        CoverageRecorder? coverage,
        int? maxItems)
    {
        // The coverage recorder and item limit ride on the callbacks object, and its OnPage
        // handler is only passed to the client when a recorder exists.
        PageCallbacks callbacks = new PageCallbacks();
        callbacks.loader = coverage;
        callbacks.limit = maxItems;

        string path =
            $"{Messages.mG()}{Uri.EscapeDataString(symbol)}{Messages.mg()}{multiplier}{Messages.dZ()}{timespan}{Messages.dZ()}{FormatTimestamp(fromUtc, timespan)}{Messages.dZ()}{FormatTimestamp(toUtc, timespan)}";

        Dictionary<string, string> query = new()
        {
            [Messages.je()] = Messages.lB(),
            [Messages.dn()] = Messages.dN(),
            [Messages.@do()] = 50000.ToString(CultureInfo.InvariantCulture)
        };

        List<MassiveAggregateBar> bars = [];
        // The dictionary catches timestamps repeated across pages, while the list keeps arrival
        // order until the final sort.
        Dictionary<DateTime, MassiveAggregateBar> barsByTime = [];

        Action<JsonElement, int, bool>? onPage = callbacks.loader is null ? null : callbacks.OnPage;

        await foreach (JsonElement item
            in RestClient.EnumerateElements(path, query, cancellationToken, adjusted, descending, onPage).ConfigureAwait(false))
        {
            DateTime barTimeUtc = DateParser.FromUnixMilliseconds(ReadPositiveLong(item, Messages.hV(), symbol));

            // The bounds are inclusive, and out-of-range bars are skipped without error.
            if (barTimeUtc < fromUtc || barTimeUtc > toUtc)
                continue;

            decimal open = ReadPositiveDecimal(item, Messages.IF(), symbol);
            decimal high = ReadPositiveDecimal(item, Messages.If(), symbol);
            decimal low = ReadPositiveDecimal(item, Messages.IG(), symbol);
            decimal close = ReadPositiveDecimal(item, Messages.IA(), symbol);
            bool hasVolume = item.TryGetProperty(Messages.Ig(), out JsonElement volumeElement);
            // Volume comes from the primary property when present, otherwise from the fallback
            // property.
            decimal volume = ReadNonNegativeDecimal(item, hasVolume ? Messages.Ig() : Messages.IH(), symbol);

            if (!hasVolume)
            {
                volumeElement = item.GetProperty(Messages.IH());

                // A numeric fallback volume with more than nine decimal places is cut to six,
                // rounding away from zero; for example 12.3456789012 becomes 12.345679, while 12.5
                // is kept as is.
                if (volumeElement.ValueKind == JsonValueKind.Number && decimal.Round(volume, 9) != volume)
                    volume = decimal.Round(volume, 6, MidpointRounding.AwayFromZero);
            }

            ProviderMarketDataValidation.RequireValidBar(Messages.mH(), barTimeUtc, open, high, low, close, volume);

            MassiveAggregateBar bar = new(
                symbol,
                barTimeUtc,
                open,
                high,
                low,
                close,
                volume,
                GetOptionalDecimal(item, Messages.Ih()),
                GetOptionalLong(item, Messages.mh()));

            // A repeated timestamp is ignored when the new bar compares equal to the stored one;
            // any differing bar throws InvalidDataException naming the symbol and time.
            if (barsByTime.TryGetValue(barTimeUtc, out MassiveAggregateBar existing))
            {
                if (existing != bar)
                    throw new InvalidDataException(string.Concat(Messages.mI(), symbol, Messages.CL(), barTimeUtc.ToString(Messages.aP())));

                continue;
            }

            barsByTime.Add(barTimeUtc, bar);
            bars.Add(bar);
        }

        // The result is sorted ascending even when the client was asked for descending pages.
        return bars.OrderBy(bar => bar.TimestampUtc).ToList();
    }

    private async Task<List<MassiveAggregateBar>> GetAggregateBarsRefreshAsync(
        string ticker,
        string timespan,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken,
        CoverageRecorder? coverage)
    {
        DownloadRequest request = new DownloadRequest();
        request.Symbol = ticker;
        request.from = fromUtc;
        request.to = toUtc;
        request.cancellationToken = cancellationToken;
        // The coverage key is chosen by a case-insensitive comparison of the timespan.
        request.coverageKey = timespan.Equals(Messages.cG(), StringComparison.OrdinalIgnoreCase) ? Messages.mi() : Messages.Du();
        request.bars = new List<MassiveAggregateBar>();

        foreach (DateTime day in EnumerateDays(request.from, request.to, request.coverageKey))
        {
            ChunkRequest chunk = new ChunkRequest();
            chunk.request = request;
            chunk.chunkStart = day;
            // Cancellation is checked before each day, so a cancel stops the loop between days.
            chunk.request.cancellationToken.ThrowIfCancellationRequested();

            string dayKey = BuildDatedKey(chunk.request.coverageKey, chunk.chunkStart);
            // Both flags start false before ProcessDayAsync, which receives the chunk's write and
            // cancel methods as delegates.
            chunk.BarsDone = false;
            chunk.BarsCanceled = false;

            await ProcessDayAsync(
                dayKey,
                new Func<string, Task>(chunk.WriteBarsAsync),
                chunk.request.cancellationToken,
                new Action(chunk.MarkBarsCanceled)).ConfigureAwait(false);

            if (!chunk.BarsDone)
            {
                (DateTime Start, DateTime End) range = GetDayRange(chunk.chunkStart, chunk.request.coverageKey);
                DateTime start = chunk.request.from > range.Start ? chunk.request.from : range.Start;
                // The end is capped at the request end or one tick before the day's range end, so
                // a day ending at midnight yields 23:59:59.9999999 and the next day's first bar is
                // excluded.
                DateTime end = chunk.request.to < range.End ? chunk.request.to : range.End.AddTicks(-1L);

                // Each day is fetched with multiplier 1, adjusted prices, ascending order and no
                // item limit.
                List<MassiveAggregateBar> fetchedBars = await GetAggregateBarsDetailedAsync(
                    chunk.request.Symbol,
                    timespan,
                    start,
                    end,
                    chunk.request.cancellationToken,
                    1,
                    true,
                    false,
                    coverage,
                    null).ConfigureAwait(false);

                chunk.request.bars.AddRange(fetchedBars);
            }
            else if (chunk.BarsCanceled)
            {
                // A done but canceled chunk fetches nothing for that day and turns coverage
                // recording off.
                coverage?.DisableCoverage();
            }
        }

        // Bars from all days are sorted together before returning.
        return request.bars.OrderBy(bar => bar.TimestampUtc).ToList();
    }
}
