/*
 * Builds searchable instrument catalogs, and per-broker instrument counts, from three sources:
 * symbol-properties database entries, Alpaca listings, and futures contracts generated for cTrader
 * and Binance. Entries are merged in that order, and a case-insensitive "market:symbol" key keeps
 * only the first occurrence of each instrument. IsAvailability decides whether a broker or feed
 * can see a market, handing broker-side rules to IsAvailabilityForBroker. Futures roll lookups are
 * cached per market in _futuresRollOffsets, so they are kept across calls on the same builder.
 */
using WELVORO.Api.Models;
using WELVORO.Alpaca;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Api.Services.Instruments;

public sealed partial class InstrumentCatalogBuilder
{
    /// <summary>
    /// Supplies every stored entry through GetAll and per-symbol properties for generated futures
    /// contracts.
    /// </summary>
    private readonly SymbolPropertiesDatabase _database;
    private readonly IReadOnlyList<SymbolPropertiesOverride> _customOverrides;
    private readonly IReadOnlyList<SymbolPropertiesOverride> _alpacaOverrides;
    /// <summary>
    /// Groups whose members are matched by market and symbol to fill each listing's GroupIds.
    /// </summary>
    private readonly IReadOnlyList<InstrumentGroupDto> _groups;
    /// <summary>
    /// Broker mappings used both to map Alpaca listings to a broker and feed market and to find the
    /// feed market of Replay symbols.
    /// </summary>
    private readonly IReadOnlyList<BrokerInstrumentMappingDto> _mappings;
    private Func<string, string, TradingHoursResolution>? _tradingHours;
    private string? _openApiEnvironment;
    private IReadOnlyList<AlpacaInstrumentListing>? _alpacaListings;

    public int CountForBroker(string broker)
    {
        // An unrecognised venue name is kept as trimmed text, but IsAvailabilityForBroker
        // normalizes again and rejects it, so such a name counts no database symbols.
        var normalizedBroker = WELVORO.Core.LiveBroker.TradingVenueIds.TryNormalize(broker, out var normalized)
            ? normalized
            : broker.Trim();
        // Keys are "market:symbol", compared case-insensitively, so one instrument stored twice
        // with different casing counts once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var symbol in _database.GetAll())
        {
            if (IsAvailability(symbol.Market, normalizedBroker, null, symbol.Symbol))
                seen.Add($"{symbol.Market}:{symbol.Symbol}");
        }

        // A listing whose key matches an Alpaca database entry already counted adds nothing.
        if (string.Equals(normalizedBroker, WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var listing in AlpacaListings)
                seen.Add($"{WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca}:{listing.Symbol}");
        }

        // Account scoping and futures contracts, both applied by BuildCatalog, play no part in
        // this count.
        return seen.Count;
    }

    public List<InstrumentDto> BuildCatalog(
        string? broker,
        string? feed,
        string? query,
        string? account = null)
    {
        var normalized = string.IsNullOrWhiteSpace(broker)
            ? null
            : WELVORO.Core.LiveBroker.TradingVenueIds.TryNormalize(broker, out var normalizedBroker)
                ? normalizedBroker
                : broker.Trim();
        var normalizedFeed = string.IsNullOrWhiteSpace(feed) ? null : feed.Trim();
        // The broker, when given, decides the account scope ahead of the feed; a null scope
        // applies no account filter.
        var accountScope = ResolveAccountScope(normalized ?? normalizedFeed, account);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new List<InstrumentDto>();

        foreach (var item in _database.GetAll())
        {
            if (!IsAvailability(item.Market, normalized, normalizedFeed, item.Symbol))
                continue;
            if (accountScope is not null &&
                !accountScope.Contains(item.Market, item.Symbol))
                continue;

            var key = $"{item.Market}:{item.Symbol}";
            // The key is recorded before the query test, so a later source with the same key stays
            // excluded even when this entry fails the query.
            if (!seen.Add(key))
                continue;

            var instrument = BuildInstrument(item.Market, item.Symbol, item);
            if (!Matches(instrument, query))
                continue;
            output.Add(instrument);
        }

        // With no broker and no feed every listing is considered; with only a feed it must be
        // Alpaca; with a broker, either the broker or the feed must be Alpaca.
        var includeListings = normalized is null
            ? normalizedFeed is null ||
              string.Equals(normalizedFeed, WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca, StringComparison.OrdinalIgnoreCase)
            : string.Equals(normalized, WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca, StringComparison.OrdinalIgnoreCase) ||
              string.Equals(normalizedFeed, WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca, StringComparison.OrdinalIgnoreCase);
        IReadOnlyList<AlpacaInstrumentListing> listings = includeListings
            ? AlpacaListings
            : Array.Empty<AlpacaInstrumentListing>();

        foreach (var listing in listings)
        {
            // Listings still pass the same broker/feed rules, with Alpaca as their market.
            if (!IsAvailability(WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca, normalized, normalizedFeed, listing.Symbol))
                continue;
            if (accountScope is not null &&
                !accountScope.Contains(WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca, listing.Symbol))
                continue;
            // A database entry for the same Alpaca symbol wins over its listing.
            if (!seen.Add($"{WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca}:{listing.Symbol}"))
                continue;
            var instrument = BuildAlpacaListingInstrument(listing);
            if (!Matches(instrument, query))
                continue;
            output.Add(instrument);
        }

        foreach (var market in new[] { WELVORO.Core.LiveBroker.TradingVenueIds.CTrader, WELVORO.Core.LiveBroker.TradingVenueIds.Binance })
        {
            if (!string.Equals(normalized, market, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(normalizedFeed, market, StringComparison.OrdinalIgnoreCase))
                continue;

            // The roll lookup is built once per market and reused on later calls.
            if (!_futuresRollOffsets.TryGetValue(market, out var rollLookup))
            {
                rollLookup = FuturesRollRules.CreateDaysOverrideLookup(DataFolder, market);
                _futuresRollOffsets[market] = rollLookup;
            }

            foreach (var contract in FuturesContractListing.List(
                         UtcNow(),
                         rollLookup,
                         FuturesRollOverrides.Load(DataFolder, market)))
            {
                // Contracts are included whenever the broker or feed names this market; they skip
                // IsAvailability and the account scope.
                if (seen.Contains($"{market}:{contract.Symbol}"))
                    continue;
                seen.Add($"{market}:{contract.Symbol}");
                var instrument = BuildInstrument(
                    market,
                    contract.Symbol,
                    _database.GetSymbolProperties(contract.Symbol, market));
                if (!Matches(instrument, query))
                    continue;
                output.Add(instrument);
            }
        }

        // Entries from all three sources are sorted together by symbol alone, ignoring case, so
        // symbols shared across markets end up next to each other.
        return output
            .OrderBy(item => item.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private InstrumentDto BuildAlpacaListingInstrument(AlpacaInstrumentListing listing)
    {
        // One properties object serves as both Resolved and Base, since a listing has no stored
        // entry or overrides to tell them apart.
        var listingOnlyProps = new InstrumentPropertiesDto
        {
            Market = WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca,
            Symbol = listing.Symbol,
            SecurityType = WELVORO.Core.Models.InstrumentAssetClass.Equity,
            Description = listing.Name,
            Exchange = listing.Exchange,
            QuoteCurrency = "USD"
        };

        // Takes the first Alpaca mapping for this symbol whose BrokerMarket is unset or Alpaca;
        // with none, BrokerId and FeedMarket fall back to Alpaca.
        var mapping = _mappings.FirstOrDefault(item =>
            string.Equals(item.BrokerId, WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(item.Symbol, listing.Symbol, StringComparison.OrdinalIgnoreCase) &&
            (item.BrokerMarket is null ||
             string.Equals(item.BrokerMarket, WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca, StringComparison.OrdinalIgnoreCase)));

        return new InstrumentDto
        {
            Market = WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca,
            Symbol = listing.Symbol,
            Resolved = listingOnlyProps,
            Base = listingOnlyProps,
            IsListingOnly = true,
            AssetClass = WELVORO.Core.Models.InstrumentAssetClass.Equity,
            Description = listing.Name,
            GroupIds = _groups
                .Where(group => group.Members.Any(member =>
                    string.Equals(member.Market, WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(member.Symbol, listing.Symbol, StringComparison.OrdinalIgnoreCase)))
                .Select(group => group.Id)
                .ToArray(),
            BrokerId = mapping?.BrokerId ?? WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca,
            FeedMarket = mapping?.FeedMarket ?? WELVORO.Core.LiveBroker.TradingVenueIds.Alpaca
        };
    }

    /// <summary>
    /// With neither broker nor feed everything is visible; otherwise the market passes if the
    /// broker rules accept it, if it equals the feed, or if a Replay mapping routes the symbol to
    /// that feed.
    /// </summary>
    private bool IsAvailability(string market, string? normalizedBroker, string? normalizedFeed, string symbol)
    {
        if (normalizedBroker is null && normalizedFeed is null)
            return true;
        if (normalizedBroker is not null && IsAvailabilityForBroker(market, normalizedBroker))
            return true;
        if (normalizedFeed is null)
            return false;
        if (string.Equals(market, normalizedFeed, StringComparison.OrdinalIgnoreCase))
            return true;
        // Only the first Replay mapping for the symbol is checked, so a second mapping pointing to
        // another feed is never consulted.
        var replay = _mappings.FirstOrDefault(item =>
            string.Equals(item.BrokerId, WELVORO.Core.LiveBroker.TradingVenueIds.Replay, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(item.Symbol, symbol, StringComparison.OrdinalIgnoreCase))?.FeedMarket;
        if (replay is not null && string.Equals(replay, normalizedFeed, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    private static bool IsAvailabilityForBroker(string market, string broker)
    {
        // Normalizing here again means a broker name that does not normalize matches no market.
        if (!WELVORO.Core.LiveBroker.TradingVenueIds.TryNormalize(broker, out var broker2))
            return false;
        // A blank market matches no broker.
        var mkt = market.Trim();
        if (string.IsNullOrWhiteSpace(mkt))
            return false;
        // cTrader and Binance brokers accept only their own market, never a designated or shared
        // one.
        if (string.Equals(broker2, WELVORO.Core.LiveBroker.TradingVenueIds.CTrader, StringComparison.OrdinalIgnoreCase))
            return string.Equals(mkt, WELVORO.Core.LiveBroker.TradingVenueIds.CTrader, StringComparison.OrdinalIgnoreCase);
        if (string.Equals(broker2, WELVORO.Core.LiveBroker.TradingVenueIds.Binance, StringComparison.OrdinalIgnoreCase))
            return string.Equals(mkt, WELVORO.Core.LiveBroker.TradingVenueIds.Binance, StringComparison.OrdinalIgnoreCase);
        // Other brokers accept the symbol-properties market resolved for them.
        var designated = WELVORO.Core.LiveBroker.CTraderVenueSupport.ResolveSymbolPropertiesMarket(broker2);
        if (string.Equals(mkt, designated, StringComparison.OrdinalIgnoreCase))
            return true;
        // OpenAPI providers also accept any market starting with the prefix returned by
        // Resources.ProviderCatalog.fG(), compared ignoring case.
        if (WELVORO.Core.LiveBroker.CTraderVenueSupport.IsOpenApiProvider(broker2) &&
            mkt.StartsWith(Resources.ProviderCatalog.fG(), StringComparison.OrdinalIgnoreCase))
            return true;
        // A market naming another venue passes when that venue resolves to the same
        // symbol-properties market as the broker, so venues that share a market see its symbols.
        if (!WELVORO.Core.LiveBroker.TradingVenueIds.TryNormalize(mkt, out var marketVenue))
            return false;
        return string.Equals(
            WELVORO.Core.LiveBroker.CTraderVenueSupport.ResolveSymbolPropertiesMarket(marketVenue),
            designated,
            StringComparison.OrdinalIgnoreCase);
    }
}
