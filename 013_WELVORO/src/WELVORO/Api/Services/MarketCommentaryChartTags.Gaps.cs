using System.Text.RegularExpressions;
using WELVORO.Core.LiveBroker;
using WELVORO.Platform.Contracts.MarketCommentary;

namespace WELVORO.Api.Services;

/// <summary>The subject keys of a chart symbol, in the catalog's tag types.</summary>
public sealed partial class MarketCommentaryChartTags
{
    public MarketCommentaryChartTags(FactorRiskSectorClassificationService sectorClassifier) => _sectorClassifier = sectorClassifier;

    /// <summary>The keys a chart's commentary matches: its symbol's tags, and for an equity its sector's.</summary>
    public async Task<IReadOnlySet<string>> ResolveAsync(string symbol, string? dataFeedId, CancellationToken ct)
    {
        var keys = BuildCommentaryKeys(symbol, out var equityTicker);
        if (equityTicker is not null && await ResolveSectorTagIdAsync(dataFeedId, equityTicker, ct).ConfigureAwait(false) is { } sector)
            keys.Add(Key(MarketCommentaryTagTypes.Sector, sector));
        return keys;
    }

    /// <summary>The key of a tag as items carry it: its type and id. An FX id of three letters is a currency.</summary>
    internal static string Key(string type, string id)
        => (type == MarketCommentaryTagTypes.FxPair && id.Length == 3 ? MarketCommentaryTagTypes.Currency : type) + ":" + id;

    [GeneratedRegex("[,;\\s]+")]
    private static partial Regex SymbolListSeparatorRegex();

    /// <summary>An index code of the catalog, by its code or a known alias (SPY, ^GSPC ...).</summary>
    private static bool TryResolveIndexCode(string symbol, out string indexCode)
        => MarketCommentaryTagCatalog.IndexAliases.TryGetValue(symbol, out indexCode!);

    private static class FxTag
    {
        public const string Kind = MarketCommentaryTagTypes.FxPair;
        public const string ModuleId = "GLOBAL";
    }

    private static class IndexTag
    {
        public const string Kind = MarketCommentaryTagTypes.Index;
    }

    private static class ModuleTag
    {
        public const string Kind = MarketCommentaryTagTypes.Market;
    }

    private static class EquityTag
    {
        public const string Kind = MarketCommentaryTagTypes.Equity;
        public const string ModuleId = "US";
    }

    /// <summary>Sector tag ids are the catalog's sector names as they stand.</summary>
    private static class SectorTag
    {
        public const string Prefix = "";
    }

    private static class AssetClass
    {
        public const string Equity = "equity";
    }

    /// <summary>A chart with no data feed is classified through Massive's reference data.</summary>
    private static class FactorRiskExposureRowFields
    {
        public const string Kind = TradingVenueIds.Massive;
    }
}

/// <summary>The published market commentary items the chart routes read.</summary>
public sealed class PlatformMarketCommentaryCache
{
    private readonly object _gate = new();
    private IReadOnlyList<MarketCommentaryItemContract> _items = [];
    private long _revision;
    private DateTimeOffset? _updatedAtUtc;

    /// <summary>
    /// Items in the window (both ends inclusive), of the kinds named (all when none), of at least
    /// the impact named, and carrying a tag of the chart's keys when the chart has any; latest
    /// first, at most <paramref name="limit"/>.
    /// </summary>
    public MarketCommentaryItemsResponse Query(
        DateTimeOffset fromUtc, DateTimeOffset toUtc, IReadOnlySet<string> kinds, string? minImpact, string? symbol, IReadOnlySet<string>? chartKeys, int limit)
    {
        var minimum = minImpact is null ? 0 : MarketCommentaryImpact.Rank(minImpact);
        lock (_gate)
        {
            return new MarketCommentaryItemsResponse
            {
                FromUtc = fromUtc,
                ToUtc = toUtc,
                Revision = _revision,
                UpdatedAtUtc = _updatedAtUtc,
                Items = [.. _items
                    .Where(item => item.OccurredAtUtc >= fromUtc && item.OccurredAtUtc <= toUtc
                        && (kinds.Count == 0 || kinds.Contains(item.Kind))
                        && MarketCommentaryImpact.Rank(item.Impact) >= minimum
                        && (chartKeys is null || item.Tags.Any(tag => chartKeys.Contains(MarketCommentaryChartTags.Key(tag.Type, tag.Id)))))
                    .OrderByDescending(item => item.OccurredAtUtc)
                    .Take(limit)],
            };
        }
    }

    /// <summary>Replaces the items with a newer revision; an older or equal one is ignored.</summary>
    internal bool Replace(IReadOnlyList<MarketCommentaryItemContract> items, long revision, DateTimeOffset? updatedAtUtc)
    {
        lock (_gate)
        {
            if (revision <= _revision)
                return false;
            (_items, _revision, _updatedAtUtc) = (items, revision, updatedAtUtc);
            return true;
        }
    }
}
