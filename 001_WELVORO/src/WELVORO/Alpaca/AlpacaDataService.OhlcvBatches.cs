/*
 * Fetches historical OHLCV bars for a set of stock symbols from the Alpaca bars endpoint and
 * groups the valid ones by symbol. FetchOhlcvBySymbolsAsync requests one page at a time through
 * GetJsonCapturedAsync and follows next_page_token until none is returned. Each bar object goes to
 * TryParseBar, which reads its numeric fields through TryGetDecimalProperty and drops malformed or
 * inconsistent bars. Once all pages are read, each symbol's list is sorted by time and a summary
 * is logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    private async Task<Dictionary<string, List<AlpacaOhlcv>>> FetchOhlcvBySymbolsAsync(
        string[] symbols,
        string timeframe,
        DateTime startUtc,
        DateTime endUtc,
        string feed,
        CancellationToken ct = default)
    {
        Dictionary<string, List<AlpacaOhlcv>> result = new(StringComparer.Ordinal);
        HashSet<string> seenTokens = new(StringComparer.Ordinal);
        string? nextPageToken = null;
        int pageCount = 0;
        Stopwatch sw = Stopwatch.StartNew();

        while (true)
        {
            // The parameters are rebuilt for each page, and only page_token differs between
            // requests; it is null on the first request.
            Dictionary<string, string?> @params = new()
            {
                ["symbols"] = string.Join(',', symbols),
                ["timeframe"] = timeframe,
                ["start"] = startUtc.ToString("O", CultureInfo.InvariantCulture),
                ["end"] = endUtc.ToString("O", CultureInfo.InvariantCulture),
                ["limit"] = "10000",
                ["adjustment"] = "raw",
                ["sort"] = "asc",
                ["feed"] = feed,
                ["page_token"] = nextPageToken
            };

            using var doc = await GetJsonCapturedAsync(
                "/v2/stocks/bars",
                @params,
                ct,
                null).ConfigureAwait(false);

            var root = doc.RootElement;

            if (root.TryGetProperty("bars", out var bars) &&
                bars.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in bars.EnumerateObject())
                {
                    // A symbol gets an entry as soon as its key appears, so the result can hold
                    // empty lists when its value is not an array or none of its bars parse.
                    if (!result.TryGetValue(prop.Name, out var list))
                    {
                        result[prop.Name] = list = new List<AlpacaOhlcv>();
                    }

                    var arr = prop.Value;
                    if (arr.ValueKind != JsonValueKind.Array)
                        continue;

                    foreach (var item in arr.EnumerateArray())
                    {
                        if (!TryParseBar(item, out var bar))
                            continue;

                        list.Add(bar);
                    }
                }
            }

            nextPageToken = root.TryGetProperty("next_page_token", out var tokenEl) &&
                tokenEl.ValueKind == JsonValueKind.String
                ? tokenEl.GetString()
                : null;

            // A token that repeats, or a count of more than 5000 distinct tokens, aborts the fetch
            // with InvalidDataException rather than looping forever.
            if (nextPageToken != null &&
                (!seenTokens.Add(nextPageToken) || seenTokens.Count > 5000))
                throw new InvalidDataException("Invalid next_page_token type.");

            if (string.IsNullOrWhiteSpace(nextPageToken))
                break;

            // The counter rises only when another page follows, so a fetch that ends after a
            // single page logs Pages=0.
            pageCount++;
        }

        // Each symbol's list is a concatenation of pages, so it is sorted into ascending timestamp
        // order here; the sort is not stable, so bars with equal timestamps may change order.
        foreach (var list in result.Values)
            list.Sort((x, y) => x.TimestampUtc.CompareTo(y.TimestampUtc));

        logger?.LogInformation(
            "Alpaca bars batch completed. Timeframe={Timeframe}, Symbols={SymbolCount}, Records={RecordCount}, Pages={PageCount}, Feed={Feed}, ElapsedMs={ElapsedMs}",
            timeframe,
            symbols.Length,
            result.Values.Sum(x => x.Count),
            pageCount,
            feed,
            sw.ElapsedMilliseconds);

        return result;
    }

    private static bool TryParseBar(JsonElement element, out AlpacaOhlcv bar)
    {
        bar = null;
        // A timestamp without an offset is taken as UTC. A bar is kept only if all prices are
        // positive, volume is non-negative and the high and low bracket open and close; for
        // example, o=10, c=12, h=11 is rejected because 11 < 12.
        if (element.TryGetProperty("t", out JsonElement t) && t.ValueKind == JsonValueKind.String
            && DateTime.TryParse(t.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedTime)
            && TryGetDecimalProperty(element, "o", out decimal o) && TryGetDecimalProperty(element, "h", out decimal h) && TryGetDecimalProperty(element, "l", out decimal l) && TryGetDecimalProperty(element, "c", out decimal c) && TryGetDecimalProperty(element, "v", out decimal v)
            && o > 0m && h > 0m && l > 0m && c > 0m && v >= 0m && h >= Math.Max(o, c) && l <= Math.Min(o, c))
        {
            // Volume is clamped to long.MaxValue, and the cast truncates any fractional part, so
            // 12.9 becomes 12.
            bar = new AlpacaOhlcv(DateTime.SpecifyKind(parsedTime, DateTimeKind.Utc), o, h, l, c, v > long.MaxValue ? long.MaxValue : (long)v);
            return true;
        }
        return false;
    }

    private static bool TryGetDecimalProperty(JsonElement element, string name, out decimal value)
    {
        value = default;
        // This is false when the property is missing, is not a JSON number, or does not fit in a
        // decimal; in each case value is left at zero.
        return element.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out value);
    }
}
