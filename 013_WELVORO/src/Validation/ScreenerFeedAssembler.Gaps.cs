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
}
