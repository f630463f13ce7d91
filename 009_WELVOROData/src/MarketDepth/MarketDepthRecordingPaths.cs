/*
 * Builds and parses the on-disk layout for daily market-depth recordings: a symbol maps to
 * dataFolder/asset/provider/depth-binary/ticker, and each day maps to a yyyyMMdd.mdp file in that
 * folder. Every asset, provider and ticker segment must pass IsSafeSegment, so none can add
 * separators or climb with "..". ListFiles reads back only the names TryParseFileDate accepts,
 * ordered by date.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Data.MarketDepth;

/// <summary>
/// Canonical on-disk layout for market-depth recording packages.
/// Recording stays separate from backtest feature cache by using a fixed subfolder segment.
/// </summary>
public static class MarketDepthRecordingPaths
{
    public const string FolderName = "depth-binary";

    /// <summary>
    /// Unlisted asset classes share "Other"; GetSymbolDirectory lowercases whatever name is
    /// returned here.
    /// </summary>
    public static string GetAssetFolder(AssetClass assetClass) => assetClass switch
    {
        AssetClass.Crypto => "Crypto",
        AssetClass.Forex => "FX",
        AssetClass.Equity => "Stocks",
        AssetClass.Future => "Futures",
        AssetClass.Commodities => "Commodities",
        AssetClass.Derivatives => "Derivatives",
        _ => "Other"
    };

    public static string GetSymbolDirectory(string dataFolder, Symbol symbol)
    {
        var asset = GetAssetFolder(symbol.AssetClass);
        // NinjaTrader gets a fixed folder name; every other market uses its enum name lowercased.
        var provider = symbol.Market == Market.NinjaTrader ? "ninjatrader" : symbol.Market.ToString().ToLowerInvariant();
        return GetSymbolDirectory(dataFolder, asset, provider, symbol.Ticker);
    }

    public static string GetSymbolDirectory(string dataFolder, string assetFolder, string providerFolder, string ticker)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        ValidateSegment(assetFolder, nameof(assetFolder));
        ValidateSegment(providerFolder, nameof(providerFolder));
        // A crypto pair containing '/' would fail IsSafeSegment, so it is rewritten with
        // CryptoDataPaths.GetFileNameStem before being validated.
        if (string.Equals(assetFolder, "Crypto", StringComparison.OrdinalIgnoreCase)
            && ticker.Contains('/'))
            ticker = CryptoDataPaths.GetFileNameStem(ticker);
        ValidateSegment(ticker, nameof(ticker));

        // The five slots are combined in order: root, asset, provider, FolderName, ticker.
        InlineArray5<string> segments = default;
        segments[0] = dataFolder;
        // Lowercasing makes "Crypto" and "crypto" resolve to the same folder on case-sensitive
        // file systems.
        segments[1] = assetFolder.ToLowerInvariant();
        segments[2] = providerFolder.ToLowerInvariant();
        segments[3] = FolderName;
        segments[4] = ticker.ToLowerInvariant();
        return Path.Combine(segments[..]);
    }

    /// <summary>
    /// Invariant culture keeps the name as eight ASCII digits plus ".mdp", the exact shape
    /// TryParseFileDate accepts.
    /// </summary>
    public static string GetFilePath(string symbolDirectory, DateOnly date) =>
        Path.Combine(symbolDirectory, date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".mdp");

    /// <summary>Returns daily recording files from oldest to newest.</summary>
    public static IReadOnlyList<(DateOnly Date, string Path)> ListFiles(string symbolDirectory)
    {
        // A missing directory gives an empty list instead of throwing.
        if (!Directory.Exists(symbolDirectory)) return [];
        var files = new List<(DateOnly Date, string Path)>();
        foreach (var path in Directory.EnumerateFiles(symbolDirectory, "*.mdp", SearchOption.TopDirectoryOnly))
        {
            // Files whose names do not parse as dates are skipped without error.
            if (TryParseFileDate(Path.GetFileName(path), out var date)) files.Add((date, path));
        }
        files.Sort(static (left, right) => left.Date.CompareTo(right.Date));
        return files;
    }

    public static bool TryParseFileDate(string fileName, out DateOnly date)
    {
        date = default;
        // The name must be exactly 12 characters, eight digits plus the extension; the extension
        // check ignores case, so ".MDP" also passes.
        if (fileName.Length != 8 + ".mdp".Length
            || !fileName.EndsWith(".mdp", StringComparison.OrdinalIgnoreCase)) return false;
        return DateOnly.TryParseExact(fileName[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out date);
    }

    public static bool IsSafeSegment(string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        foreach (var character in value)
        {
            if (character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
                || character is '-' or '_' or '.') continue;
            return false;
        }
        // Besides the character set, "." and "a..b" are rejected, and so is any value longer than
        // 64 characters.
        return !value.Contains("..", StringComparison.Ordinal) && value[0] != '.' && value[^1] != '.' && value.Length <= 64;
    }

    private static void ValidateSegment(string value, string parameterName)
    {
        if (!IsSafeSegment(value)) throw new ArgumentException($"'{value}' is not a safe package path segment.", parameterName);
    }
}
