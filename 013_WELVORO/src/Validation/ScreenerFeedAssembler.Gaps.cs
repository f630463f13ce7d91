using WELVORO.Api.Models;

namespace Validation;

internal static partial class ScreenerFeedAssembler
{
    /// <summary>Adds a feed for a market that no earlier entry holds.</summary>
    private static void AddIfMissing(string market, string label, string providerId, string assetClass,
        List<ScreenerFeedEntry> entries, HashSet<string> marketIds)
    {
        if (marketIds.Add(market))
            entries.Add(new ScreenerFeedEntry { Market = market, Label = label, ProviderId = providerId, AssetClass = assetClass });
    }

    /// <summary>
    /// The symbols of a feed: the local catalog of the data folder under the feed's source key, and
    /// for a cTrader feed the broker's instrument search.
    /// </summary>
    public static Task<ScreenerSymbolCatalogResponse> ListAsync(
        string? dataFolder,
        string marketId,
        string? query,
        int? limit,
        Func<string, string, CancellationToken, Task<IReadOnlyDictionary<string, long>>> instrumentSearch,
        CancellationToken cancellationToken,
        string sourceKey,
        bool isCTrader) =>
        SearchAsync(
            false,
            marketId,
            query,
            limit,
            sourceKey,
            dataFolder ?? string.Empty,
            cancellationToken,
            isCTrader ? instrumentSearch : static (_, _, _) => Task.FromResult<IReadOnlyDictionary<string, long>>(new Dictionary<string, long>()));
}
