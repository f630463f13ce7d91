/*
 * Lists Alpaca's active crypto assets and fetches historical bars and quotes for one symbol. Both
 * asset loaders send the same assets request and reject the whole response if any entry's status
 * or class differs from the requested filter. They skip assets that are not tradable and fail on a
 * duplicate normalized symbol. One loader returns sorted names; the other returns a map to
 * per-symbol specs. The two fetch methods give a fresh collector's parse callback and time window
 * to the shared StreamBarsAsync, then read back what the collector gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data;
using WELVORO.Data.Loading;
using WELVORO.Core.Models;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    private async Task<IReadOnlyList<string>> LoadSymbolNamesAsync(CancellationToken cancellationToken = default)
    {
        using var doc = await GetJsonAsync(
            "/v2/assets",
            new Dictionary<string, string>
            {
                ["asset_class"] = "crypto",
                ["status"] = "active"
            },
            cancellationToken).ConfigureAwait(false);

        // The status and class checks below run before the tradable filter, so even a non-tradable
        // asset outside the filter aborts the load.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Expected assets array.");
        var symbols = new HashSet<string>(StringComparer.Ordinal);
        foreach (var asset in doc.RootElement.EnumerateArray())
        {
            if (ReadRequiredProperty(asset, "status", "Alpaca asset") != "active") throw new InvalidDataException("Alpaca asset response contained an unexpected asset.");
            if (ReadRequiredProperty(asset, "class", "Alpaca asset") != "crypto") throw new InvalidDataException("Alpaca asset response contained an unexpected asset.");
            // Trimming and upper-casing before the duplicate check means "btc/usd" and " BTC/USD"
            // count as the same symbol and raise the duplicate error.
            var symbol = ReadRequiredProperty(asset, "symbol", "Alpaca asset").Trim().ToUpperInvariant();
            CryptoDataPaths.GetFileNameStem(symbol);
            if (!GetRequiredBoolean(asset, "tradable", "Alpaca asset")) continue;
            if (!symbols.Add(symbol)) throw new InvalidDataException($"Duplicate Alpaca tradable symbol '{symbol}'.");
        }
        // Ordinal sorting makes the order the same across runs and cultures; for example,
        // "BTC/USD" sorts before "ETH/USD".
        return symbols.Order(StringComparer.Ordinal).ToArray();
    }

    private async Task<IReadOnlyDictionary<string, AlpacaSymbolSpec>> LoadInstrumentMapAsync(CancellationToken cancellationToken = default)
    {
        using var doc = await GetJsonAsync(
            "/v2/assets",
            new Dictionary<string, string>
            {
                ["asset_class"] = "crypto",
                ["status"] = "active"
            },
            cancellationToken).ConfigureAwait(false);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Expected assets array.");
        var assets = new Dictionary<string, AlpacaSymbolSpec>(StringComparer.Ordinal);
        foreach (var asset in doc.RootElement.EnumerateArray())
        {
            if (ReadRequiredProperty(asset, "status", "Alpaca asset") != "active") throw new InvalidDataException("Alpaca asset response contained an unexpected asset.");
            if (ReadRequiredProperty(asset, "class", "Alpaca asset") != "crypto") throw new InvalidDataException("Alpaca asset response contained an unexpected asset.");
            var symbol = ReadRequiredProperty(asset, "symbol", "Alpaca asset").Trim().ToUpperInvariant();
            CryptoDataPaths.GetFileNameStem(symbol);
            if (!GetRequiredBoolean(asset, "tradable", "Alpaca asset")) continue;
            // The spec's first size value is read from min_order_size, and each of the three
            // values must be a positive decimal or the load fails.
            var minNotional = GetPositiveDecimal(asset, "min_order_size", "Alpaca asset");
            var qtyIncrement = GetPositiveDecimal(asset, "min_trade_increment", "Alpaca asset");
            var priceIncrement = GetPositiveDecimal(asset, "price_increment", "Alpaca asset");
            CryptoQuantityEncoding.Encode(minNotional);
            CryptoQuantityEncoding.Encode(qtyIncrement);
            CryptoQuantityEncoding.Encode(priceIncrement);
            // A missing id falls back to the normalized symbol as the spec's first field.
            var stem = GetTrimmedString(asset, "id", "Alpaca asset") ?? symbol;
            // TryAdd returns false on a repeated key, so a second tradable entry with the same
            // normalized symbol aborts the load instead of replacing the first.
            if (!assets.TryAdd(symbol, new AlpacaSymbolSpec(stem, minNotional, qtyIncrement, priceIncrement))) throw new InvalidDataException($"Duplicate Alpaca tradable symbol '{symbol}'.");
        }
        return assets;
    }

    private async Task<IReadOnlyList<Bar2>> FetchBarsAsync(
        string symbol,
        string feed,
        DateTime start,
        DateTime end,
        CancellationToken cancellationToken)
    {
        // Bars are kept in a dictionary keyed by DateTime, whose enumeration order is not defined,
        // so they are sorted before being returned.
        var collector = new BarCollector
        {
            StartTime = start,
            EndTime = end,
            BarsByTime = new Dictionary<DateTime, Bar2>()
        };

        await StreamBarsAsync(
            symbol,
            "bars",
            collector.StartTime,
            collector.EndTime,
            feed,
            collector.ParseBar,
            cancellationToken).ConfigureAwait(false);

        return collector.BarsByTime.Values
            .OrderBy(static bar =>
            {
                // Only the first deconstructed component, the timestamp, is used as the sort key.
                var (timestamp, _, _, _, _, _) = bar;
                return timestamp;
            })
            .ToArray();
    }

    private async Task<PagedResponse> FetchSnapshotAsync(
        string symbol,
        DateTime start,
        DateTime end,
        CancellationToken cancellationToken)
    {
        var collector = new QuoteCollector
        {
            StartTime = start,
            EndTime = end,
            SeenQuotes = new HashSet<Quote>(),
            Quotes = new List<Quote>(),
            LastSequence = 0L,
            NextSequence = 0L
        };

        // No feed is passed for quotes, unlike bars, which forward the caller's feed.
        await StreamBarsAsync(
            symbol,
            "quotes",
            collector.StartTime,
            collector.EndTime,
            null,
            collector.ParseQuote,
            cancellationToken).ConfigureAwait(false);

        // Both collector counters start at zero and are reported in the result's discard counts.
        return new PagedResponse(collector.Quotes, new AlpacaQuoteDiscardCounts { NonPositivePrice = collector.LastSequence, CrossedPrice = collector.NextSequence });
    }
}
