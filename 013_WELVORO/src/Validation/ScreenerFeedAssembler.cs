/*
 * Builds the list of screener markets and answers symbol searches for one market. BuildFeedEntries
 * starts from the feeds found under the data folder, then adds configured sources and then entries
 * derived from venues that support the screener, all checked against one case-insensitive set of
 * market ids, and returns them sorted. GetCTraderScreenerSourcesAsync filters cTrader accounts and
 * maps each one to an entry with a distinct market. SearchAsync merges local catalog results with
 * a provider lookup that is limited to five seconds.
 */
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Screener;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;

namespace Validation;

internal static partial class ScreenerFeedAssembler
{
    internal static List<ScreenerFeedEntry> BuildFeedEntries(
        WelvoroConfiguration configuration,
        TradingVenueCatalogResponse venues,
        IEnumerable<ScreenerFeedEntry>? configuredSources = null)
    {
        // Discovered feeds come first, so any later source whose market id is already present,
        // ignoring case, has to compete with them in AddIfMissing, which receives both entries and
        // marketIds on every call.
        var entries = ScreenerFeedCatalog.Discover(configuration.DataFolder);
        var marketIds = entries
            .Select(static entry => entry.Market)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var configured in configuredSources ?? [])
        {
            // A configured source with no ProviderId uses its Market as the provider id.
            AddIfMissing(configured.Market, configured.Label, configured.ProviderId ?? configured.Market,
                configured.AssetClass, entries, marketIds);
        }

        foreach (var venue in venues.Venues.Where(static venue => venue.Supports(VenueCapability.Screener)))
        {
            // The id is lowercased so that the switch below matches "Binance" as well as
            // "binance".
            var providerId = venue.ProviderId.ToLowerInvariant();
            if (providerId == "simulation")
            {
                continue;
            }

            switch (providerId)
            {
                case "ctrader":
                    var ctrader = configuration.CTrader;
                    // The pattern also covers a null CTrader section. For example, AccountId 12345
                    // on a demo account gives the id "ctrader:demo:12345" and the label "cTrader
                    // Demo #12345". A missing section or an AccountId of 0 gives plain "ctrader".
                    var ctraderId = ctrader is { AccountId: > 0 }
                        ? $"ctrader:{(ctrader.IsDemo ? "demo" : "live")}:{ctrader.AccountId}"
                        : "ctrader";
                    var ctraderLabel = ctrader is { AccountId: > 0 }
                        ? $"cTrader {(ctrader.IsDemo ? "Demo" : "Live")} #{ctrader.AccountId}"
                        : "cTrader";
                    AddIfMissing(ctraderId, ctraderLabel, providerId, "forex", entries, marketIds);
                    break;
                case "binance":
                    // A single binance venue adds three separate crypto markets.
                    AddIfMissing("crypto", "Crypto", providerId, "crypto", entries, marketIds);
                    AddIfMissing("crypto-futures", "Crypto Futures", providerId, "crypto", entries, marketIds);
                    AddIfMissing("crypto-margin", "Crypto Margin", providerId, "crypto", entries, marketIds);
                    break;
                default:
                    // For example, "kraken" gives crypto and "alpaca" gives stocks, while any id
                    // not listed here falls back to forex.
                    var assetClass = providerId switch
                    {
                        "kraken" or "bybit" => "crypto",
                        "alpaca" or "twelvedata" => "stocks",
                        _ => "forex"
                    };
                    AddIfMissing(providerId, venue.DisplayName, providerId, assetClass, entries, marketIds);
                    break;
            }
        }

        // Entries are sorted by label and then by market id, both ignoring case, so entries with
        // the same label still come out in a stable order.
        return entries
            .OrderBy(static entry => entry.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static entry => entry.Market, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static async Task<List<ScreenerFeedEntry>> GetCTraderScreenerSourcesAsync(
        LiveBrokerAccountCatalogService CatalogService,
        CancellationToken CancelToken,
        Func<LiveBrokerAccountProfile, ScreenerFeedEntry> ProfileMapper)
    {
        var accounts = await CatalogService.GetCTraderAccountsAsync(CancelToken).ConfigureAwait(false);
        var sources = new List<ScreenerFeedEntry>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var account in accounts.Accounts)
        {
            // An account is skipped when its PermissionScope is blank or its AccountId is null,
            // zero or negative.
            if (string.IsNullOrWhiteSpace(account.PermissionScope) ||
                account.AccountId is not { } accountId ||
                accountId <= 0)
            {
                continue;
            }
            // An account is skipped when its Environment text does not match its IsDemo flag, for
            // example IsDemo true with Environment "live".
            if (!string.Equals(account.Environment,
                account.IsDemo ? "demo" : "live",
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!string.Equals(account.ProviderId, "ctrader",
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                var source = ProfileMapper(account);
                // When two accounts map to the same market, ignoring case, the first one is kept.
                if (ids.Add(source.Market))
                {
                    sources.Add(source);
                }
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException from the mapper skips the account. Any other
                // exception leaves the method.
                continue;
            }
        }

        return sources;
    }

    public static async Task<ScreenerSymbolCatalogResponse> SearchAsync(
        bool IncludeDemo,
        string Query,
        string? MarketFilter,
        int? MaxResults,
        string? QueryOverride,
        string AssetFilter,
        CancellationToken CancelToken,
        Func<string, string, CancellationToken, Task<IReadOnlyDictionary<string, long>>> SearchProvider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Query);

        // Query supplies the market and MarketFilter supplies the search text. An empty search
        // text matches every symbol in the Contains filter below.
        var normalizedMarket = Query.Trim();
        var normalizedQuery = MarketFilter?.Trim() ?? string.Empty;
        // For example, a null limit becomes 200, 0 becomes 1 and 5000 becomes 1000.
        var normalizedLimit = Math.Clamp(MaxResults ?? 200, 1, 1000);
        var lookupMarket = QueryOverride ?? normalizedMarket;
        var filterFutures = !IncludeDemo
            && lookupMarket.Equals("crypto-spot", StringComparison.OrdinalIgnoreCase);

        // With IncludeDemo, the catalog gets no search text and a cap of 5000, and the Contains
        // filter below narrows the result instead.
        var fallback = ScreenerSymbolCatalog.Search(
            AssetFilter,
            lookupMarket,
            IncludeDemo ? null : normalizedQuery,
            IncludeDemo ? 5000 : 1000,
            DateTime.UtcNow,
            IncludeDemo ? "crypto" : null,
            filterFutures ? "crypto" : null);
        // GroupBy keeps the first catalog entry for each symbol, ignoring case.
        var symbols = fallback.Symbols
            .Select(symbol => new ScreenerSymbolEntry
            {
                Symbol = symbol.Symbol,
                Market = normalizedMarket,
                AssetClass = symbol.AssetClass
            })
            .Where(symbol => symbol.Symbol.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            .GroupBy(static symbol => symbol.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.First(), StringComparer.OrdinalIgnoreCase);

        // The provider is queried only when there is search text.
        if (normalizedQuery.Length > 0)
        {
            // The linked source ends the lookup after five seconds or when the caller cancels,
            // whichever happens first.
            using var providerCts = CancellationTokenSource.CreateLinkedTokenSource(CancelToken);
            providerCts.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                var providerIds = await SearchProvider(
                    normalizedMarket, normalizedQuery, providerCts.Token).ConfigureAwait(false);

                foreach (var providerSymbol in providerIds.Keys)
                {
                    // With IncludeDemo, "BTC-USD" becomes "BTC/USD", and the search text is
                    // rewritten the same way before the match.
                    var symbol = IncludeDemo ? providerSymbol.Replace('-', '/') : providerSymbol;
                    if (!symbol.Contains(IncludeDemo ? normalizedQuery.Replace('-', '/') : normalizedQuery,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // When a symbol is in both sources, the catalog entry wins.
                    if (symbols.ContainsKey(symbol))
                    {
                        continue;
                    }
                    // With filterFutures, a symbol is dropped when it ends in "m" and parses as a
                    // future.
                    if (filterFutures
                        && symbol.EndsWith("m", StringComparison.OrdinalIgnoreCase)
                        && Symbol.Parse(symbol.Replace('-', '/')).AssetClass == AssetClass.Future)
                    {
                        continue;
                    }

                    string assetClass;
                    if (IncludeDemo)
                    {
                        assetClass = "crypto";
                    }
                    else if (lookupMarket is "alpaca" or "twelvedata")
                    {
                        assetClass = "stocks";
                    }
                    else if (lookupMarket.Contains("crypto", StringComparison.OrdinalIgnoreCase)
                        || lookupMarket.StartsWith("binance", StringComparison.OrdinalIgnoreCase))
                    {
                        assetClass = "crypto";
                    }
                    else
                    {
                        // The asset class comes from parsing the symbol only when neither the demo
                        // flag nor the market id decides it.
                        assetClass = Symbol.Parse(symbol).AssetClass.ToString().ToLowerInvariant();
                    }

                    symbols[symbol] = new ScreenerSymbolEntry
                    {
                        Symbol = symbol,
                        Market = normalizedMarket,
                        AssetClass = assetClass
                    };
                }
            }
            catch (OperationCanceledException) when (!CancelToken.IsCancellationRequested && symbols.Count > 0)
            {
            }
            catch (Exception ex) when (symbols.Count > 0 && ex is not OperationCanceledException)
            {
            }
        }

        var ordered = symbols.Values.OrderBy(static s => s.Symbol, StringComparer.OrdinalIgnoreCase).ToList();
        return new ScreenerSymbolCatalogResponse
        {
            Market = normalizedMarket,
            Symbols = ordered.Take(normalizedLimit).ToList(),
            TotalMatches = IncludeDemo ? ordered.Count : Math.Max(ordered.Count, fallback.TotalMatches)
        };
    }
}
