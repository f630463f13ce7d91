/*
 * Builds a searchable, sorted symbol list for one market by merging several sources into a
 * case-insensitive map from symbol to asset class. Futures venues take a separate path; otherwise
 * the Alpaca listing (for the Alpaca market only), root symbols and CSV file names found under
 * asset-class/market/subfolder directories are added in that order. The asset-class filter runs
 * before the folder sweep, and the sweep only visits the matching class folder, so both stages
 * respect it. AddSymbolsFromCsv reads header-led CSV rows through the quote-aware SplitCsvLine.
 */
using System.Text;
using WELVORO.Api.Models;
using WELVORO.Alpaca;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Screener;

namespace WELVORO.Api.Services.Screener;

public static partial class ScreenerSymbolCatalog
{
    public static ScreenerSymbolCatalogResponse Search(string dataFolder, string market, string query, int limit, DateTime utcNow,
        string? assetClass = null, string? excludeAssetClass = null)
    {
        market = string.IsNullOrWhiteSpace(market) ? string.Empty : market.Trim();
        // A non-positive limit falls back to 100, and a positive one is capped, e.g. 8000 becomes
        // 5000 while 0 becomes 100.
        int cappedLimit = limit > 0 ? Math.Min(limit, 5000) : 100;
        string? trimmedQuery = query?.Trim();

        // This check comes before the data-folder validation, so futures venues are answered even
        // when the folder is missing.
        if (TradingVenueIds.IsFuturesVenue(market))
            return SearchFuturesVenue(dataFolder, market.ToLowerInvariant(), trimmedQuery, cappedLimit, utcNow);

        // An empty or missing folder, or a blank market, yields an empty response that still
        // echoes the trimmed market.
        if (string.IsNullOrWhiteSpace(dataFolder) || string.IsNullOrEmpty(market) || !Directory.Exists(dataFolder))
            return new ScreenerSymbolCatalogResponse { Market = market };

        // Keys ignore case, so "aapl" and "AAPL" collapse into one entry; names are only filled
        // from the Alpaca listing.
        var symbols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (string.Equals(market, TradingVenueIds.Alpaca, StringComparison.OrdinalIgnoreCase)
            && (assetClass is null || string.Equals(assetClass, AssetClasses.Equities, StringComparison.OrdinalIgnoreCase)))
        {
            foreach (AlpacaInstrumentListing entry in AlpacaInstrumentCatalog.Read(dataFolder))
            {
                // A null or empty query keeps every entry; otherwise the query must appear in the
                // symbol or the name, ignoring case.
                if (!string.IsNullOrEmpty(trimmedQuery) && !entry.Symbol.Contains(trimmedQuery, StringComparison.OrdinalIgnoreCase) && !entry.Name.Contains(trimmedQuery, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Indexer assignment lets a later duplicate listing entry overwrite an earlier
                // one.
                symbols[entry.Symbol] = AssetClasses.Equities;
                names[entry.Symbol] = entry.Name;
            }
        }

        AddRootSymbols(dataFolder, market, trimmedQuery, symbols);

        if (assetClass is not null)
        {
            // Mismatched keys are copied into an array first because removing from a dictionary
            // while enumerating it would throw.
            string[] mismatched = symbols
                .Where(pair => !string.Equals(pair.Value, assetClass, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Key)
                .ToArray();
            foreach (string symbol in mismatched)
                symbols.Remove(symbol);
        }

        // Sweep the asset-class folders: {dataFolder}\{assetClass}\{market}\{subFolder}\*.csv.
        foreach (string assetClassFolder in AssetClassFolders)
        {
            if (assetClass is not null && !string.Equals(assetClassFolder, assetClass, StringComparison.OrdinalIgnoreCase))
                continue;

            string marketFolder = Path.Combine(dataFolder, assetClassFolder, market);
            if (!Directory.Exists(marketFolder))
                continue;

            foreach (string subFolder in MarketSubFolders)
            {
                string folder = Path.Combine(marketFolder, subFolder);
                if (Directory.Exists(folder))
                    AddSymbolsFromFolder(folder, assetClassFolder, trimmedQuery, symbols);
            }
        }

        // TotalMatches counts every surviving entry before Take, so callers can see how many
        // matches exceed the limit.
        var ordered = symbols
            .Where(pair => excludeAssetClass is null || !string.Equals(pair.Value, excludeAssetClass, StringComparison.OrdinalIgnoreCase))
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new ScreenerSymbolCatalogResponse
        {
            Market = market,
            TotalMatches = ordered.Count,
            Symbols = ordered.Take(cappedLimit).Select(pair => new ScreenerSymbolEntry
            {
                Symbol = pair.Key,
                AssetClass = pair.Value,
                Name = names.GetValueOrDefault(pair.Key),
            }).ToList(),
        };
    }

    private static void AddSymbolsFromFolder(
        string folder,
        string assetClass,
        string? query,
        Dictionary<string, string> sink)
    {
        IEnumerable<string> files;
        // An unreadable folder is treated as having no files instead of failing the whole search.
        try { files = Directory.EnumerateFiles(folder, "*.csv", SearchOption.TopDirectoryOnly); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        foreach (string file in files)
        {
            string normalized = Path.GetFileNameWithoutExtension(file);
            if (ShouldSkipFileName(normalized))
                continue;

            string symbol = normalized;
            // The folder is marketFolder/subFolder, so its parent's name is the market folder
            // name, used here as the provider.
            string provider = Path.GetFileName(Path.GetDirectoryName(folder)) ?? string.Empty;
            symbol = NormalizeSymbol(symbol, assetClass, provider);
            if (assetClass == AssetClasses.Crypto
                && (string.Equals(provider, TradingVenueIds.Binance, StringComparison.OrdinalIgnoreCase)
                    || ScreenerSymbolResolver.TryGetBinanceProfile(provider, out _)))
            {
                // For Binance-style crypto providers dashes become slashes, e.g. "BTC-USDT"
                // becomes "BTC/USDT".
                symbol = symbol.Replace('-', '/');
            }

            // Normalization may leave nothing, and empty symbols are dropped.
            if (string.IsNullOrEmpty(symbol))
                continue;

            if (!MatchesQuery(symbol, provider, query))
                continue;

            // TryAdd keeps whichever asset class was recorded first for a symbol, so earlier
            // sources win.
            sink.TryAdd(symbol, assetClass);
        }
    }

    // Reads symbols and their asset class out of a CSV file's rows.
    private static void AddSymbolsFromCsv(string csvPath, string provider, string? query, Dictionary<string, string> sink)
    {
        using FileStream fileStream = File.OpenRead(csvPath);
        using var reader = new StreamReader(fileStream);
        string? header = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(header))
            return;

        Dictionary<string, int> headerColumns = BuildHeaderIndex(SplitCsvLine(header));
        int valueIndex = FindHeaderIndex(headerColumns, ["value"]);
        int assetClassIndex = FindHeaderIndex(headerColumns, ["asset_class", "assetclass"]);
        // Both the value and the asset class columns are required, and a file lacking either is
        // ignored.
        if (valueIndex < 0)
            return;
        if (assetClassIndex < 0)
            return;

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            List<string> columns = SplitCsvLine(line);
            if (valueIndex >= columns.Count)
                continue;

            string symbol = columns[valueIndex].Trim();
            // Rows too short to hold the asset class column, or whose class normalizes to null,
            // are skipped.
            string? detectedClass = assetClassIndex >= columns.Count ? null : NormalizeAssetClass(columns[assetClassIndex]);
            if (detectedClass is null)
                continue;
            if (string.IsNullOrEmpty(symbol))
                continue;

            symbol = NormalizeSymbol(symbol, detectedClass, provider);
            if (!MatchesQuery(symbol, provider, query))
                continue;

            sink.TryAdd(symbol, detectedClass);
        }
    }

    /// <summary>
    /// Splits on commas outside quotes and drops the quote characters, so x,"a,b","say ""hi"""
    /// yields x, a,b and say "hi".
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var values = new List<string>();
        var builder = new StringBuilder();
        bool quoted = false;

        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                // A doubled quote inside a quoted field stands for one literal quote, and both
                // characters are consumed.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    builder.Append('"');
                    i++;
                    continue;
                }

                quoted = !quoted;
                continue;
            }

            if (ch == ',' && !quoted)
            {
                values.Add(builder.ToString());
                builder.Clear();
                continue;
            }

            builder.Append(ch);
        }

        // The last field is added after the loop, so "a,," gives three values and an empty line
        // gives one empty value.
        values.Add(builder.ToString());
        return values;
    }
}
