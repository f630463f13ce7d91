using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services.Screener;

public static partial class ScreenerSymbolCatalog
{
    /// <summary>The asset-class folders swept for a market, as DataPathResolver names them.</summary>
    private static readonly string[] AssetClassFolders = [AssetClasses.Equities, "Forex", AssetClasses.Crypto, AssetClasses.Futures];

    /// <summary>The folders of a market that keep one file per instrument.</summary>
    private static readonly string[] MarketSubFolders = ["DAILY", "daily"];

    /// <summary>
    /// A futures venue's contracts are the files of its market folder under Futures; utcNow is the
    /// search's clock, unused while the folder holds no expiry.
    /// </summary>
    private static ScreenerSymbolCatalogResponse SearchFuturesVenue(string dataFolder, string market, string? query, int limit, DateTime utcNow)
    {
        var symbols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string marketFolder = string.IsNullOrWhiteSpace(dataFolder) ? string.Empty : Path.Combine(dataFolder, AssetClasses.Futures, market);
        foreach (string subFolder in MarketSubFolders)
        {
            string folder = Path.Combine(marketFolder, subFolder);
            if (Directory.Exists(folder))
                AddSymbolsFromFolder(folder, AssetClasses.Futures, query, symbols);
        }

        var ordered = symbols.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).ToList();
        return new ScreenerSymbolCatalogResponse
        {
            Market = market,
            TotalMatches = ordered.Count,
            Symbols = ordered.Take(limit).Select(pair => new ScreenerSymbolEntry { Symbol = pair.Key, AssetClass = pair.Value }).ToList(),
        };
    }

    /// <summary>The market's symbol list, &lt;dataFolder&gt;/&lt;market&gt;.csv, when there is one.</summary>
    private static void AddRootSymbols(string dataFolder, string market, string? query, Dictionary<string, string> sink)
    {
        string csvPath = Path.Combine(dataFolder, market + ".csv");
        if (File.Exists(csvPath))
            AddSymbolsFromCsv(csvPath, market, query, sink);
    }

    /// <summary>Hidden and temporary files (".x", "_x", "x.tmp") hold no instrument.</summary>
    private static bool ShouldSkipFileName(string name) =>
        string.IsNullOrWhiteSpace(name) || name[0] is '.' or '_' || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);

    private static string NormalizeSymbol(string symbol, string assetClass, string provider) => symbol.Trim().ToUpperInvariant();

    private static bool MatchesQuery(string symbol, string provider, string? query) =>
        string.IsNullOrEmpty(query) || symbol.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>Header names, trimmed and ignoring case, to their column; the first of a repeated name wins.</summary>
    private static Dictionary<string, int> BuildHeaderIndex(List<string> headers)
    {
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < headers.Count; i++)
            index.TryAdd(headers[i].Trim(), i);
        return index;
    }

    private static int FindHeaderIndex(Dictionary<string, int> headerColumns, string[] names)
    {
        foreach (string name in names)
            if (headerColumns.TryGetValue(name, out int index))
                return index;
        return -1;
    }

    /// <summary>A CSV row's asset class as its folder name; null for a class the catalog does not list.</summary>
    private static string? NormalizeAssetClass(string value) => value.Trim().ToLowerInvariant() switch
    {
        "cash" or "equity" or "equities" or "stock" or "stocks" => AssetClasses.Equities,
        "forex" or "fx" => "Forex",
        "crypto" => AssetClasses.Crypto,
        "future" or "futures" => AssetClasses.Futures,
        _ => null,
    };
}
