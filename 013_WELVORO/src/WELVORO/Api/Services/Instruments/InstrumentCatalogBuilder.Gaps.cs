using WELVORO.Alpaca;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Api.Services.Instruments;

/// <summary>The builder's inputs, read once when it is created, and the single-instrument build.</summary>
public sealed partial class InstrumentCatalogBuilder
{
    /// <summary>The roll-offset lookup of each futures market, built on first use.</summary>
    private readonly Dictionary<string, Func<string, int?>> _futuresRollOffsets = new(StringComparer.OrdinalIgnoreCase);

    public InstrumentCatalogBuilder(
        SymbolPropertiesDatabase database,
        InstrumentOverrideStore overrideStore,
        InstrumentGroupStore groupStore,
        InstrumentMappingStore mappingStore)
    {
        _database = database;
        _customOverrides = overrideStore.LoadCustomInstruments();
        // The stored (non-custom) overrides of every market; an instrument with one reports HasOverride.
        _alpacaOverrides = overrideStore.LoadOverrides();
        _groups = groupStore.List();
        _mappings = mappingStore.List();
    }

    /// <summary>The data folder whose Alpaca listing file and futures roll settings the catalog reads; none, none read.</summary>
    public string? DataFolder { get; init; }

    /// <summary>Explains an instrument's trading hours (market, symbol); without it InstrumentDto.TradingHours stays null.</summary>
    public Func<string, string, TradingHoursResolution>? DescribeTradingHours { init => _tradingHours = value; }

    private IReadOnlyList<AlpacaInstrumentListing> AlpacaListings =>
        _alpacaListings ??= string.IsNullOrWhiteSpace(DataFolder) ? [] : AlpacaInstrumentCatalog.Read(DataFolder);

    private static DateTime UtcNow() => DateTime.UtcNow;

    public InstrumentDto BuildInstrument(string market, string symbol)
        => BuildInstrument(market, symbol, _database.GetSymbolProperties(symbol, market));

    private InstrumentDto BuildInstrument(string market, string symbol, SymbolProperties resolved)
    {
        bool Same(string itemMarket, string itemSymbol) =>
            string.Equals(itemMarket, market, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(itemSymbol, symbol, StringComparison.OrdinalIgnoreCase);

        var mapping = _mappings.FirstOrDefault(item => Same(item.Market, item.Symbol));
        return new InstrumentDto
        {
            Market = market,
            Symbol = symbol,
            Resolved = InstrumentManagerMapper.ToDto(resolved),
            Base = InstrumentManagerMapper.ToDto(_database.GetInstrumentOverrideBase(symbol, market)),
            IsCustom = _customOverrides.Any(item => Same(item.Market, item.Symbol)),
            HasOverride = _alpacaOverrides.Any(item => Same(item.Market, item.Symbol)),
            AssetClass = InstrumentManagerMapper.SecurityTypeToWire(resolved.SecurityType),
            Description = resolved.Description,
            GroupIds = _groups
                .Where(group => group.Members.Any(member => Same(member.Market, member.Symbol)))
                .Select(group => group.Id)
                .ToArray(),
            BrokerId = mapping?.BrokerId ?? market,
            FeedMarket = mapping?.FeedMarket ?? market,
            TradingHours = _tradingHours?.Invoke(market, symbol)
        };
    }

    /// <summary>A blank query matches all; otherwise the symbol or the description contains it, ignoring case.</summary>
    private static bool Matches(InstrumentDto instrument, string? query)
        => string.IsNullOrWhiteSpace(query) ||
           instrument.Symbol.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) ||
           instrument.Description.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The symbols the database lists for the account in the venue's symbol-properties market; null
    /// (no scope) when no account is given or the database has no list for it.
    /// </summary>
    private AccountScope? ResolveAccountScope(string? venue, string? account)
    {
        if (string.IsNullOrWhiteSpace(venue) || string.IsNullOrWhiteSpace(account))
            return null;
        var market = WELVORO.Core.LiveBroker.CTraderVenueSupport.ResolveSymbolPropertiesMarket(venue);
        return _database.TryGetAccountSymbols(market, account.Trim(), out var symbols) ? new AccountScope(market, symbols) : null;
    }

    private sealed record AccountScope(string Market, IReadOnlySet<string> Symbols)
    {
        public bool Contains(string market, string symbol)
            => string.Equals(market, Market, StringComparison.OrdinalIgnoreCase) && Symbols.Contains(symbol);
    }
}
