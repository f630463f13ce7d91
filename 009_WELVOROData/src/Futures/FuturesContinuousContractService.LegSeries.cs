/*
 * Builds the per-contract inputs for a continuous futures series from the on-disk cache.
 * LoadLegSeries gathers contract symbols from two leg folders, filters them by root and exchange,
 * and returns them in contract-date order, while LoadBars picks each leg's bars, preferring the
 * first folder's data and otherwise consolidating the second folder's bars to daily. The remaining
 * helpers read a leg's binary time coverage, choose a tick size and round bars to it, and write a
 * properties row for the continuous symbol into the shared CSV before reloading symbolDatabase so
 * later lookups see it.
 */
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using App.Collections;
using App.Text;
using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Futures;

public sealed partial class FuturesContinuousContractService
{
    private List<ContractEntry> LoadLegSeries(
        string market,
        Market marketEnum,
        string root,
        string? exchangeFilter,
        List<string> warnings)
    {
        var folder = Path.Combine(cacheRoot, StringTable.Literal89(), market);
        var dev2Folder = Path.Combine(folder, StringTable.GetCachedString554());
        var incomingFolder = Path.Combine(folder, StringTable.GetCachedString555());

        var legFolders = new[] { dev2Folder, incomingFolder };
        // Names are upper-cased and the set ignores case, so a contract present in both folders is
        // kept once, and enumeration follows alphabetical order.
        var allSymbols = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var legFolder in legFolders)
        {
            if (!Directory.Exists(legFolder))
            {
                continue;
            }

            foreach (var path in Directory.EnumerateFiles(legFolder, StringTable.LoadText846()))
            {
                allSymbols.Add(Path.GetFileNameWithoutExtension(path).ToUpperInvariant());
            }
        }

        var legs = new List<ContractEntry>();

        foreach (var symbolString in allSymbols)
        {
            if (FuturesSymbology.IsContinuousSymbol(symbolString))
            {
                continue;
            }

            var symbol = new Symbol(symbolString, AssetClass.Future, marketEnum);

            // When the daily file exists its write time is used, otherwise the binary file's. If
            // neither exists, File.GetLastWriteTimeUtc returns a fixed default time instead of
            // throwing.
            var hasBinary = File.Exists(BinaryBarReader.GetBinaryPath(cacheRoot, symbol));
            var hasDaily = File.Exists(BinaryBarReader.GetDailyBinaryPath(cacheRoot, symbol));

            var lastWritePath = hasDaily
                ? BinaryBarReader.GetDailyBinaryPath(cacheRoot, symbol)
                : BinaryBarReader.GetBinaryPath(cacheRoot, symbol);
            var lastUpdated = DateOnly.FromDateTime(File.GetLastWriteTimeUtc(lastWritePath));

            // The write date acts as the reference date for parsing. Symbols whose parsed root
            // differs from the requested root, ignoring case, are dropped here.
            if (!FuturesSymbology.TryParse(symbolString, lastUpdated, out var parts) || !string.Equals(parts.Value.Root, root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            SymbolProperties? properties = null;
            if (symbolDatabase is not null)
            {
                symbolDatabase.TryGetExactSymbolProperties(symbolString, market, out properties);
            }

            string? exchange = properties?.Exchange;
            // A leg is rejected only when both a filter and a non-empty exchange are known. A leg
            // with no recorded exchange passes any filter.
            if (exchangeFilter is not null
                && exchange is { Length: > 0 }
                && !string.Equals(exchange, exchangeFilter, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add($"{symbolString}{StringTable.LoadText861()}{exchange}{StringTable.LoadText862()}{exchangeFilter}{StringTable.LoadText863()}");
                continue;
            }

            // A known expiration from the symbol properties wins. Otherwise it is estimated from
            // the catalog product and the parsed year and month, and it stays null when the root
            // has no catalog entry.
            var lastTradeDate = properties?.ExpirationDate
                ?? (FuturesProductCatalog.TryGet(root, out var product)
                    ? FuturesProductCatalog.EstimateExpirationDate(product, parts.Value.Year, parts.Value.Month)
                    : null);

            legs.Add(new ContractEntry(
                symbol,
                parts.Value,
                lastTradeDate,
                properties,
                hasBinary,
                hasDaily));
        }

        // Legs are returned ordered by the parsed contract date, not by the alphabetical order in
        // which they were found.
        return legs.OrderBy(l => l.Parts.SortDate).ToList();
    }

    private IReadOnlyList<Bar> LoadBars(
        string symbol,
        IReadOnlyDictionary<string, IReadOnlyList<Bar>> dev2Bars,
        IReadOnlyDictionary<string, IReadOnlyList<Bar>> incomingBars,
        List<string> warnings)
    {
        // A non-empty series from the first source is returned as is. An empty list there falls
        // through to the second source.
        if (dev2Bars.TryGetValue(symbol, out var dev2) && dev2.Count > 0)
        {
            return dev2;
        }

        if (incomingBars.TryGetValue(symbol, out var incomingOnlyBars) && incomingOnlyBars.Count > 0)
        {
            var bars = new List<Bar>();
            // Bars from the second source are rolled up into daily bars aligned to the CME Globex
            // session, and each finished bar is appended through the BarConsolidated event.
            var consolidator = new BarConsolidator(Timeframe.Daily, BarPeriodAlignment.CmeGlobex);
            consolidator.BarConsolidated += bars.Add;
            foreach (var bar in incomingOnlyBars)
            {
                consolidator.Update(bar);
            }

            // Flush emits the final, still-open daily bar, which would otherwise be lost.
            consolidator.Flush();
            return bars;
        }

        // With no usable bars in either source the leg gets an empty series plus a warning, so
        // callers must handle zero bars.
        warnings.Add(symbol + StringTable.LoadText864());
        return Array.Empty<Bar>();
    }

    private (string Path, DateTime LastBeforeUtc, DateTime? FirstAfterUtc, DateTime LastUtc)? ReadBinaryCoverage(
        Symbol symbol,
        DateTime beforeUtc,
        DateTime afterUtc)
    {
        var ammbPath = BinaryBarReader.GetBinaryPath(cacheRoot, symbol);

        using var header = AmmbHeaderReader.OpenRead(ammbPath);

        // A header that fails to parse raises InvalidDataException. A readable file with no
        // timestamp range returns null.
        if (!AmmbHeaderReader.TryRead(header, out var parsedHeader, out var error))
        {
            throw new InvalidDataException(StringTable.LoadText865() + ammbPath + StringTable.Literal208() + error);
        }

        var range = AmmbHeaderReader.ReadFirstLastTimestampsUtc(header, parsedHeader);
        if (!range.HasValue)
        {
            return null;
        }

        // One range query up to beforeUtc yields the last record time, and another from afterUtc
        // yields the first. If nothing precedes beforeUtc, LastBeforeUtc falls back to beforeUtc
        // itself, while FirstAfterUtc may stay null.
        var lastBefore = AmmbHeaderReader.ReadRecordRange(header, parsedHeader, EarliestBarDate, beforeUtc).Item3;
        var firstAfter = AmmbHeaderReader.ReadRecordRange(header, parsedHeader, afterUtc, LatestBarDate).Item2;

        return (ammbPath, lastBefore ?? beforeUtc, firstAfter, range.Value.Item2);
    }

    private static decimal? ResolveTickSize(IReadOnlyList<ContractEntry> contracts, FuturesProduct? product)
    {
        // Takes the last contract in list order with a positive minimum price variation. Null
        // variations fail the comparison and are skipped, and the catalog product's tick size is
        // used only when no contract supplies one.
        var tickSize = contracts
            .Select(contract => contract.Properties?.MinimumPriceVariation)
            .LastOrDefault(variation => variation > 0m);

        if (tickSize.HasValue)
        {
            return tickSize;
        }

        return product is null ? null : product.TickSize;
    }

    private static Bar RoundBar(Bar bar, decimal tickSize)
    {
        var open = RoundToTickSize(bar.Open, tickSize);
        var close = RoundToTickSize(bar.Close, tickSize);
        // High and low are widened after rounding so the bar stays consistent. For example, if
        // rounding puts high below the rounded close, high becomes the close.
        var high = Math.Max(RoundToTickSize(bar.High, tickSize), Math.Max(open, close));
        var low = Math.Min(RoundToTickSize(bar.Low, tickSize), Math.Min(open, close));

        return new Bar(
            bar.Symbol,
            bar.Timestamp,
            open,
            high,
            low,
            close,
            bar.Volume,
            bar.Timeframe,
            bar.SourceTickCount,
            bar.VolumeWeightedAveragePrice is decimal vwap ? Math.Round(vwap, 9) : null,
            null,
            1L);
    }

    private void UpsertContinuousSymbolProperties(
        string market,
        string continuousSymbol,
        IReadOnlyList<ContractEntry> contracts,
        FuturesProduct? product)
    {
        // The last contract with properties serves as the template. Its contract month and
        // expiration are cleared because they do not apply to a continuous symbol.
        var template = contracts
            .Select(contract => contract.Properties)
            .LastOrDefault(properties => properties is not null);

        SymbolProperties properties;
        if (template is not null)
        {
            properties = template with
            {
                Market = market,
                Symbol = continuousSymbol,
                Description = (product?.Description ?? template.RootSymbol ?? continuousSymbol) + StringTable.LoadText866(),
                ContractMonth = null,
                ExpirationDate = null,
            };
        }
        else if (product is not null)
        {
            // Without a template, properties are built from the catalog product, dated with the
            // injected clock.
            properties = FuturesSymbolProperties.FromProduct(product, continuousSymbol, market, DateOnly.FromDateTime(clock()));
        }
        else
        {
            // With neither a template nor a product, nothing is written and only a warning is
            // logged.
            logger?.LogWarning(StringTable.LoadText867(), continuousSymbol);
            return;
        }

        SymbolPropertiesCsvWriter.Upsert(
            Path.Combine(cacheRoot, StringTable.LoadText868(), market + StringTable.LoadText869()),
            new SingleItemList<SymbolProperties>(properties));

        // Reload runs after the CSV upsert so the database sees the new or updated row.
        symbolDatabase?.Reload();
    }

    private static string GetResolutionKey(FuturesContinuousResolution resolution)
    {
        // Daily resolution maps to one key, and every other resolution shares the second key.
        return resolution == FuturesContinuousResolution.Daily
            ? StringTable.GetCachedString477()
            : StringTable.GetCachedString478();
    }
}
