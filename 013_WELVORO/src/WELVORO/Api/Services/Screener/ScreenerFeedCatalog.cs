/*
 * Builds the Screener's list of feed/market entries from what exists on disk. It takes market
 * subfolders that have bar data under each asset-class folder, basket feeds whose manifest file is
 * present, and an Alpaca crypto entry when its instrument catalog file exists. All three passes
 * share one case-insensitive set of "assetClass/market" keys, so no combination is listed twice.
 * Venue catalogs can then be merged in: enabled futures venues become Future entries, and the live
 * variant also adds Binance and Alpaca crypto entries. Results are sorted by asset class, then
 * market, using ordinal case-insensitive comparison.
 */
using WELVORO.Api.Models;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Discovers which Screener feed/market combos are backed by local data.
/// </summary>
public static partial class ScreenerFeedCatalog
{
    /// <summary>Lists discoverable feed/market entries sorted by asset class, then market.</summary>
    public static List<ScreenerFeedEntry> Discover(string dataFolder)
    {
        // When dataFolder is blank or missing, this stays empty and the method returns an empty
        // list.
        var entries = new List<ScreenerFeedEntry>();

        // Each of these is appended to BasketCatalog.FeedName to form a basket feed name, whose
        // manifest is looked for under the Basket folder.
        string[] otherMarkets =
        {
            MarketDataSources.Binance,
            MarketDataSources.Massive,
            AssetClassNames.Crypto,
        };
        if (!string.IsNullOrWhiteSpace(dataFolder) && Directory.Exists(dataFolder))
        {
            // The key is assetClass + '/' + market, compared case-insensitively, so two folders
            // differing only in case produce one entry; the later basket and Alpaca passes reuse
            // the same set.
            var addedOther = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // One entry per market folder under each asset-class folder of data/.
            foreach (var assetClass in BarAssetClasses)
            {
                var assetFolder = Path.Combine(dataFolder, assetClass);
                if (!Directory.Exists(assetFolder)) continue;

                IEnumerable<string> marketFolders;
                // An asset folder that cannot be listed is skipped so the other asset classes are
                // still discovered.
                try
                {
                    marketFolders = Directory.EnumerateDirectories(assetFolder);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    continue;
                }

                // Ordering the folders fixes which of two case-variant folders wins the duplicate
                // check; the final sort reorders the output anyway.
                foreach (var marketFolder in marketFolders.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    var market = Path.GetFileName(marketFolder);
                    // GetFileName can return an empty string, for example for a path ending in a
                    // separator, and such folders are skipped.
                    if (string.IsNullOrEmpty(market)) continue;
                    if (!HasBarData(marketFolder)) continue;
                    // HashSet.Add returns false for a key already seen, which skips the duplicate.
                    if (!addedOther.Add(assetClass + '/' + market)) continue;

                    entries.Add(new ScreenerFeedEntry
                    {
                        Market = market,
                        AssetClass = assetClass,
                        Label = AssetClassLabel(assetClass, market),
                        ProviderId = ScreenerProviderId(market)
                    });
                }
            }

            foreach (var market in otherMarkets)
            {
                // The manifest path is dataFolder/Basket/(feedName + ManifestFileName), and the
                // entry is only added when that file exists.
                var feedName = BasketCatalog.FeedName + market;
                if (!File.Exists(Path.Combine(dataFolder, MarketDataSources.Basket,
                        feedName + BasketCatalog.ManifestFileName))) continue;
                if (!addedOther.Add(AssetClassNames.Basket + '/' + feedName)) continue;

                entries.Add(new ScreenerFeedEntry
                {
                    Market = feedName,
                    AssetClass = AssetClassNames.Basket,
                    Label = AssetClassLabel(AssetClassNames.Basket, feedName),
                    ProviderId = MarketDataSources.Basket
                });
            }

            var alpacaKey = AssetClassNames.Crypto + '/' + MarketDataSources.Alpaca;
            // Because of the short-circuit, the Alpaca key is only recorded when the catalog file
            // exists.
            if (File.Exists(WELVORO.Alpaca.AlpacaInstrumentCatalog.PathFor(dataFolder)) &&
                addedOther.Add(alpacaKey))
            {
                entries.Add(new ScreenerFeedEntry
                {
                    Market = MarketDataSources.Alpaca,
                    AssetClass = AssetClassNames.Crypto,
                    Label = AssetClassLabel(AssetClassNames.Crypto, MarketDataSources.Alpaca),
                    ProviderId = MarketDataSources.Alpaca
                });
            }
        }

        return entries
            .OrderBy(e => e.AssetClass, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Market, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Adds one Screener combo per enabled futures execution venue in
    /// <see cref="TradingVenueCatalogResponse"/> that is not already listed.
    /// </summary>
    public static List<ScreenerFeedEntry> WithEnabledFuturesVenues(
        List<ScreenerFeedEntry> feeds,
        TradingVenueCatalogResponse? venues)
    {
        // A null feeds list throws, but a null or empty venue catalog is accepted.
        ArgumentNullException.ThrowIfNull(feeds, nameof(feeds));
        if (venues == null || venues.Venues == null || venues.Venues.Count == 0)
        {
            // Returns the caller's own list, not a copy and not re-sorted.
            return feeds;
        }

        // Copied so the caller's list is left unchanged.
        var result = new List<ScreenerFeedEntry>(feeds);
        foreach (var venue in venues.Venues)
        {
            if (!venue.IsEnabled) continue;
            if (!TradingVenueIds.IsFuturesVenue(venue.ProviderId)) continue;

            // The lowercased provider id is used as both Market and ProviderId. The duplicate
            // check looks only at Future entries, so a same-named market under another asset class
            // does not block it.
            var marketId = venue.ProviderId.ToLowerInvariant();
            var alreadyPresent = result.Any(e =>
                e.AssetClass == AssetClassNames.Future &&
                string.Equals(e.Market, marketId, StringComparison.OrdinalIgnoreCase));
            if (alreadyPresent) continue;

            result.Add(new ScreenerFeedEntry
            {
                Market = marketId,
                AssetClass = AssetClassNames.Future,
                Label = AssetClassLabel(AssetClassNames.Future, marketId),
                ProviderId = marketId
            });
        }

        return result
            .OrderBy(e => e.AssetClass, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Market, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Adds the futures venues and then Binance and Alpaca crypto entries from the venue catalog,
    /// and returns a list re-sorted by asset class, then market.
    /// </summary>
    public static List<ScreenerFeedEntry> WithEnabledLiveVenues(
        List<ScreenerFeedEntry> feeds,
        TradingVenueCatalogResponse? venues)
    {
        var result = WithEnabledFuturesVenues(feeds, venues);
        // Only the first venue whose id matches Binance case-insensitively is used, and it is
        // skipped when any entry, of any asset class, already has that ProviderId.
        var binance = venues?.Venues.FirstOrDefault(v =>
            string.Equals(v.ProviderId, TradingVenueIds.Binance, StringComparison.OrdinalIgnoreCase));
        if (binance != null &&
            !result.Any(e => string.Equals(e.ProviderId, binance.ProviderId, StringComparison.OrdinalIgnoreCase)))
        {
            // Unlike the futures entries, Market keeps the venue id's original casing and the
            // label is the venue's DisplayName.
            result.Add(new ScreenerFeedEntry
            {
                Market = binance.ProviderId,
                ProviderId = binance.ProviderId,
                AssetClass = AssetClassNames.Crypto,
                Label = binance.DisplayName
            });
        }

        var alpaca = venues?.Venues.FirstOrDefault(v =>
            string.Equals(v.ProviderId, MarketDataSources.Alpaca, StringComparison.OrdinalIgnoreCase));
        // An Alpaca entry from Discover has ProviderId Alpaca, so it blocks this one.
        if (alpaca != null &&
            !result.Any(e => string.Equals(e.ProviderId, MarketDataSources.Alpaca, StringComparison.OrdinalIgnoreCase)))
        {
            result.Add(new ScreenerFeedEntry
            {
                Market = MarketDataSources.Alpaca,
                ProviderId = MarketDataSources.Alpaca,
                AssetClass = AssetClassNames.Crypto,
                Label = AssetClassLabel(AssetClassNames.Crypto, MarketDataSources.Alpaca)
            });
        }

        return result
            .OrderBy(e => e.AssetClass, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Market, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Maps known asset-class constants to display titles using case-sensitive equality, and any
    /// other value falls through to TitleCase.
    /// </summary>
    private static string AssetClassTitle(string assetClass)
    {
        if (assetClass == AssetClassNames.Crypto) return "Crypto";
        if (assetClass == AssetClassNames.Forex) return "Forex";
        if (assetClass == AssetClassNames.Equity) return "Equity";
        if (assetClass == AssetClassNames.Basket) return "Baskets";
        if (assetClass == AssetClassNames.Future) return "Future";
        if (assetClass == MarketDataSources.Fault) return "Faults";
        return TitleCase(assetClass);
    }
}
