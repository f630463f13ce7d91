using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services.Screener;

public static partial class ScreenerFeedCatalog
{
    /// <summary>Asset-class folder names under the data folder, as DataPathResolver writes them.</summary>
    private static class AssetClassNames
    {
        public const string Equity = "Cash";
        public const string Forex = "Forex";
        public const string Crypto = "Crypto";
        public const string Future = "Futures";
        public const string Basket = "Basket";
    }

    /// <summary>Market and source names the catalog lists besides the market folders.</summary>
    private static class MarketDataSources
    {
        public const string Binance = TradingVenueIds.Binance;
        public const string Massive = TradingVenueIds.Massive;
        public const string Alpaca = TradingVenueIds.Alpaca;
        public const string Basket = "Basket";
        public const string Fault = "Faults";
    }

    /// <summary>A basket feed's manifest: &lt;dataFolder&gt;/Basket/basket-&lt;market&gt;.manifest.json.</summary>
    private static class BasketCatalog
    {
        public const string FeedName = "basket-";
        public const string ManifestFileName = ".manifest.json";
    }

    /// <summary>The asset-class folders whose market folders hold bars.</summary>
    private static readonly string[] BarAssetClasses =
        [AssetClassNames.Equity, AssetClassNames.Forex, AssetClassNames.Crypto, AssetClassNames.Future];

    /// <summary>A market folder holds bars when any bar file (binary or CSV) stands under it.</summary>
    private static bool HasBarData(string marketFolder)
    {
        try
        {
            return Directory.EnumerateFiles(marketFolder, "*.ammb", SearchOption.AllDirectories).Any()
                || Directory.EnumerateFiles(marketFolder, "*.csv", SearchOption.AllDirectories).Any();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>For example "Crypto · binance".</summary>
    private static string AssetClassLabel(string assetClass, string market) => $"{AssetClassTitle(assetClass)} · {market}";

    /// <summary>A market folder named after a venue is read through that venue; any other through its own name.</summary>
    private static string ScreenerProviderId(string market) =>
        TradingVenueIds.TryNormalize(market, out var providerId) ? providerId : market.ToLowerInvariant();

    private static string TitleCase(string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..].ToLowerInvariant();
}
