/*
 * Checks feed discovery and symbol search over a temporary data folder laid out as asset class,
 * market, resolution and file. Each test builds its own folder and deletes it at the end.
 */
using WELVORO.Api.Services.Screener;
using Xunit;

namespace WELVORO.Tests.Screener;

public class ScreenerCatalogTests
{
    /// <summary>
    /// Creates a fresh temporary folder and writes a CSV header line to each relative path,
    /// creating any parent folders first.
    /// </summary>
    private static string DataFolder(params string[] files)
    {
        var root = Directory.CreateTempSubdirectory("screener-data-").FullName;
        foreach (var file in files)
        {
            var path = Path.Combine(root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "Date,Open,High,Low,Close,Volume\n");
        }
        return root;
    }

    [Fact]
    public void FeedsAreTheMarketFoldersThatHoldBars()
    {
        // Only markets that hold a bar file count: Forex/oanda holds only .keep and Cash/empty
        // holds nothing, while Cash/usa counts through a monthly .ammb file.
        var root = DataFolder("Crypto/binance/DAILY/btcusdt.csv", "Cash/usa/monthly/aapl.ammb", "Forex/oanda/DAILY/.keep");
        Directory.CreateDirectory(Path.Combine(root, "Cash", "empty"));

        var feeds = ScreenerFeedCatalog.Discover(root);

        // Feeds come back ordered by asset class, and the provider id equals the market name.
        Assert.Equal([("Cash", "usa", "usa"), ("Crypto", "binance", "binance")], feeds.Select(f => (f.AssetClass, f.Market, f.ProviderId)));
        // A data root that does not exist gives an empty list rather than an error.
        Assert.Empty(ScreenerFeedCatalog.Discover(Path.Combine(root, "missing")));
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void SymbolSearchReadsTheDailyFilesAndTheMarketListFilteredAndCapped()
    {
        var root = DataFolder("Cash/usa/DAILY/aapl.csv", "Cash/usa/DAILY/amd.csv", "Cash/usa/DAILY/_tmp.csv", "Forex/usa/DAILY/eurusd.csv");
        File.WriteAllText(Path.Combine(root, "usa.csv"), "value,asset_class\nAMZN,stocks\nXYZ,bond\n");

        // With an empty query and a cap of 2, TotalMatches counts every match while Symbols keeps
        // only the first two, in upper case: AAPL and AMD.
        var all = ScreenerSymbolCatalog.Search(root, "usa", "", 2, DateTime.UtcNow);
        Assert.Equal(4, all.TotalMatches);
        Assert.Equal(["AAPL", "AMD"], all.Symbols.Select(s => s.Symbol));

        var equities = ScreenerSymbolCatalog.Search(root, "usa", "am", 10, DateTime.UtcNow, assetClass: "Cash");
        // AMD comes from a daily file and AMZN from the usa.csv market list, so both sources feed
        // one result, and an empty market name gives no symbols.
        Assert.Equal(["AMD", "AMZN"], equities.Symbols.Select(s => s.Symbol));
        Assert.Empty(ScreenerSymbolCatalog.Search(root, "", "a", 10, DateTime.UtcNow).Symbols);
        Directory.Delete(root, recursive: true);
    }
}
