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
        // Keys are compared ordinally, so symbol case must match exactly.
        Dictionary<string, List<AlpacaOhlcv>> result = new(StringComparer.Ordinal);
        HashSet<string> seenTokens = new(StringComparer.Ordinal);
        string? nextPageToken = null;
        int pageCount = 0;
        Stopwatch sw = Stopwatch.StartNew();

        while (true)
        {
            // Every page resends the same query; only page_token changes, and it is null on the
            // first request.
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
                    // A symbol gets an entry even when its value is not an array or no bar parses,
                    // so empty lists can be returned.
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

            // A repeated token or more than 5000 distinct tokens throws, so a server that loops or
            // never ends its pages cannot keep this loop running.
            if (nextPageToken != null &&
                (!seenTokens.Add(nextPageToken) || seenTokens.Count > 5000))
                throw new InvalidDataException("Invalid next_page_token type.");

            // An empty or whitespace token ends paging just as a missing one does.
            if (string.IsNullOrWhiteSpace(nextPageToken))
                break;

            pageCount++;
        }

        // One symbol's bars can arrive across several pages, so each list is sorted by Timestamp
        // here; the sort is unstable, so bars with equal timestamps may swap.
        foreach (var list in result.Values)
            list.Sort((x, y) => x.Timestamp.CompareTo(y.Timestamp));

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
}
