using System;
using System.Collections.Concurrent;
using System.IO;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>
/// Per-asset directory + file-name stem layout:
/// <c>&lt;DataFolder&gt;/&lt;assetClass&gt;/&lt;market&gt;/&lt;timeframe&gt;/</c> for daily data and
/// <c>&lt;DataFolder&gt;/&lt;assetClass&gt;/&lt;market&gt;/&lt;timeframe&gt;/&lt;stem&gt;/</c> for everything else.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ResolveMarketFolder"/> results are memoised in a process-wide,
/// case-insensitive cache keyed by (dataFolder, assetFolder, marketFolder). When the market
/// folder is the placeholder for an unresolved market, the first existing sub-directory of
/// the asset-class directory is used instead.
/// </para>
/// </remarks>
public static class DataPathResolver
{
    private const string UnresolvedMarketFolder = "unknown";

    private const string MarketFolderSearchPattern = "*";

    /// <summary>
    /// Case-insensitive cache for market-folder discovery. Keyed by
    /// (dataFolder, assetFolder, marketFolder). Thread-safe via
    /// <see cref="ConcurrentDictionary{TKey,TValue}"/>; resolutions are idempotent so a
    /// concurrent miss simply recomputes and overwrites with the same value.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> marketFolderCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Canonical on-disk **file-name stem** for an instrument.
    /// Crypto pairs are forced onto the cross-source canonical base-only form via
    /// <see cref="CryptoDataPaths.GetFileNameStem"/>; everything else is the lower-cased ticker.
    /// </summary>
    public static string GetFileNameStem(string ticker, AssetClass assetClass)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ticker);

        // Any ticker containing '/' takes the crypto stem, whatever its asset class.
        return assetClass == AssetClass.Crypto || ticker.Contains('/')
            ? CryptoDataPaths.GetFileNameStem(ticker)
            : ticker.ToLowerInvariant();
    }

    /// <summary>
    /// Builds <c>&lt;dataFolder&gt;/&lt;asset folder&gt;/&lt;market folder&gt;/&lt;timeframe folder&gt;</c> for daily data,
    /// and <c>&lt;dataFolder&gt;/&lt;asset folder&gt;/&lt;market folder&gt;/&lt;timeframe folder&gt;/&lt;file stem&gt;</c> otherwise.
    /// </summary>
    public static string GetDataDirectory(string dataFolder, Symbol symbol, Timeframe timeframe, string? marketFolderOverride = null)
    {
        string assetFolder = GetAssetFolderName(symbol.AssetClass);
        string marketFolder = ResolveMarketFolder(dataFolder, assetFolder, GetMarketFolderName(symbol.Market), marketFolderOverride);
        string fileName = GetFileNameStem(symbol.Ticker, symbol.AssetClass);
        string timeframeFolder = GetTimeframeFolderName(timeframe);
        // Daily data keeps every instrument of a market in one folder, so the stem is not part of
        // the path.
        if (timeframe == Timeframe.Daily)
        {
            return Path.Combine(
                dataFolder,
                assetFolder,
                marketFolder,
                timeframeFolder);
        }

        return Path.Combine(
            dataFolder,
            assetFolder,
            marketFolder,
            timeframeFolder,
            fileName);
    }

    /// <summary>
    /// Any asset class not listed here falls back to the equity folder "Cash".
    /// </summary>
    private static string GetAssetFolderName(AssetClass c) => c switch
    {
        AssetClass.Equity => "Cash",
        AssetClass.Forex => "Forex",
        AssetClass.Option => "Options",
        AssetClass.Future => "Futures",
        AssetClass.Crypto => "Crypto",
        AssetClass.Index => "Indices",
        _ => "Cash",
    };

    private static string GetMarketFolderName(Market market) => market switch
    {
        Market.NyseArca => "arca",
        Market.CmeMini => "CME_MINI",
        Market.NymexMini => "NYMEX_MINI",
        _ => market.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// The tick check comes first, so a tick timeframe never maps to "DAILY".
    /// </summary>
    private static string GetTimeframeFolderName(Timeframe c) =>
        c.IsTick ? "TICK" : c == Timeframe.Daily ? "DAILY" : "INTRADAY";

    private static string ResolveMarketFolder(string dataFolder, string assetFolder, string marketFolder, string? marketFolderOverride)
    {
        // An override skips both the cache and the directory scan, and is used as given apart from
        // trimming.
        if (!string.IsNullOrWhiteSpace(marketFolderOverride))
        {
            return marketFolderOverride.Trim();
        }

        // Example key: "D:\data|Cash|unknown". The cache ignores case, so paths differing only in
        // case share one entry.
        string key = $"{dataFolder}|{assetFolder}|{marketFolder}";
        if (marketFolderCache.TryGetValue(key, out string? cached))
        {
            return cached;
        }

        string resolved = marketFolder;
        if (string.Equals(marketFolder, UnresolvedMarketFolder, StringComparison.OrdinalIgnoreCase))
        {
            string assetDirectory = Path.Combine(dataFolder, assetFolder);
            if (Directory.Exists(assetDirectory))
            {
                // Directory.GetDirectories makes no ordering promise, so "first" is whichever
                // sub-directory the file system lists first. Any sub-directory of the asset-class
                // folder counts, not only market folders.
                string[] directories = Directory.GetDirectories(assetDirectory, MarketFolderSearchPattern);
                if (directories.Length != 0)
                {
                    resolved = Path.GetFileName(directories[0]);
                }
            }
        }

        // Whatever is resolved is cached for the life of the process, including the "unknown"
        // fallback when no directory exists. A market folder created later is not picked up until
        // restart.
        marketFolderCache[key] = resolved;
        return resolved;
    }
}
