/*
 * Picks one trading-hours layer per symbol in a fixed order: a saved definition named in the
 * symbol's properties, then the broker schedule if it covers the symbol, then a simple UTC
 * open/close window, and otherwise always open. Symbol properties are cached per market and
 * symbol, and built schedules per definition id, so each is fetched once for the life of the
 * resolver. IsOpen and Describe both go through ResolveLayer, so the explanation always matches
 * the open/closed answer. A definition id with no stored definition throws when it is first used.
 */
using System.Collections.Concurrent;
using WELVORO.Core.Models;
using WELVORO.Core.Services;

namespace WELVORO.Engine.Portfolio;

/// <summary>Explains the outcome of trading-hours resolution in plain language.</summary>
public sealed record TradingHoursResolution(
    TradingHoursLayer Layer,
    string? DefinitionId,
    bool BrokerScheduleCovers,
    bool SimpleWindowConfigured,
    bool SimpleWindowIgnored,
    string TimeZoneId,
    string? Warning);

/// <summary>
/// Per-symbol trading hours: SymbolProperties may reference a saved definition; otherwise the broker
/// schedule applies when it covers the symbol, then a simple window.
/// </summary>
public sealed class TradingHoursResolver
{
    private readonly SymbolPropertiesDatabase _symbolProperties;
    private readonly TradingHoursDefinitionStore _definitionStore;
    private readonly MarketSchedule? _brokerSchedule;
    /// <summary>
    /// Keys compare case-insensitively, so "abc" and "ABC" share one loaded schedule.
    /// </summary>
    private readonly ConcurrentDictionary<string, MarketSchedule> _scheduleCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed as "market:symbol"; entries are never removed, so the first properties fetched are
    /// reused for the resolver's lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, SymbolProperties> _propertiesCache = new(StringComparer.OrdinalIgnoreCase);

    public TradingHoursResolver(
        SymbolPropertiesDatabase symbolProperties,
        TradingHoursDefinitionStore definitionStore,
        MarketSchedule? brokerSchedule = null)
    {
        _symbolProperties = symbolProperties ?? throw new ArgumentNullException(nameof(symbolProperties));
        _definitionStore = definitionStore ?? throw new ArgumentNullException(nameof(definitionStore));
        // Null is allowed; the broker layer is then never chosen.
        _brokerSchedule = brokerSchedule;
    }

    /// <summary>True when the symbol should skip legacy simple-window trading hours because a saved definition applies (the definition is loaded to verify it exists).</summary>
    public bool HasAssignedHours(string symbol, string market)
    {
        var props = Props(symbol, market);
        if (!string.IsNullOrWhiteSpace(props.TradingHoursDefinitionId))
        {
            // The result is discarded; the call loads and caches the schedule, and an id with no
            // stored definition throws here instead of returning true.
            Schedule(props.TradingHoursDefinitionId);
            return true;
        }
        return false;
    }

    /// <summary>True when trading is allowed for <paramref name="symbol"/> at <paramref name="utc"/>.</summary>
    public bool IsOpen(string symbol, string market, DateTime utc)
    {
        var props = Props(symbol, market);
        var layer = ResolveLayer(symbol, props);
        // The ! operators rely on ResolveLayer returning Definition only for a non-blank id and
        // BrokerSchedule only when the broker schedule exists; the AlwaysOpen layer falls to true.
        return layer switch
        {
            TradingHoursLayer.Definition => Schedule(props.TradingHoursDefinitionId!).IsMarketOpen(symbol, utc),
            TradingHoursLayer.BrokerSchedule => _brokerSchedule!.IsMarketOpen(symbol, utc),
            TradingHoursLayer.SimpleWindow => props.IsMarketOpen(utc),
            _ => true
        };
    }

    /// <summary>Human-readable description of which hours apply and why.</summary>
    public TradingHoursResolution Describe(string symbol, string market)
    {
        var props = Props(symbol, market);
        var layer = ResolveLayer(symbol, props);
        var brokerCovers = _brokerSchedule?.Covers(symbol) == true;
        // Either bound alone counts as configured.
        var simpleConfigured = props.MarketOpenUtc.HasValue || props.MarketCloseUtc.HasValue;
        // Example: open set to 09:30 and the broker schedule covers the symbol gives configured
        // true, ignored true, and a broker warning.
        var simpleIgnored = simpleConfigured && layer != TradingHoursLayer.SimpleWindow;
        // With only open at 09:30, Fmt gives "--" for close, so the text reads "09:30--- UTC".
        var window = string.Concat(
            Fmt(props.MarketOpenUtc),
            "-",
            Fmt(props.MarketCloseUtc),
            " UTC");

        string timeZone;
        if (layer == TradingHoursLayer.Definition)
            timeZone = Schedule(props.TradingHoursDefinitionId!).GetTimeZoneId(symbol);
        else if (layer == TradingHoursLayer.BrokerSchedule)
            timeZone = _brokerSchedule!.GetTimeZoneId(symbol);
        else
            timeZone = "UTC";

        string? warning = null;
        if (simpleIgnored)
        {
            warning = layer == TradingHoursLayer.Definition
                ? $"Simple window {window} ignored because definition '{props.TradingHoursDefinitionId}' applies to '{symbol}'."
                : $"Simple window {window} ignored because broker schedule applies to '{symbol}'.";
        }

        return new TradingHoursResolution(
            layer,
            layer == TradingHoursLayer.Definition ? props.TradingHoursDefinitionId : null,
            brokerCovers,
            simpleConfigured,
            simpleIgnored,
            timeZone,
            warning);
    }

    public MarketSchedule? BrokerSchedule => _brokerSchedule;

    /// <summary>Load and cache a saved schedule by definition id (throws when missing).</summary>
    public MarketSchedule GetDefinitionSchedule(string definitionId)
    {
        return Schedule(definitionId);
    }

    /// <summary>
    /// A whitespace-only definition id counts as none and falls through to the broker check.
    /// </summary>
    private TradingHoursLayer ResolveLayer(string symbol, SymbolProperties props)
    {
        if (!string.IsNullOrWhiteSpace(props.TradingHoursDefinitionId))
            return TradingHoursLayer.Definition;
        if (_brokerSchedule?.Covers(symbol) == true)
            return TradingHoursLayer.BrokerSchedule;
        if (props.MarketOpenUtc.HasValue || props.MarketCloseUtc.HasValue)
            return TradingHoursLayer.SimpleWindow;
        return TradingHoursLayer.AlwaysOpen;
    }

    private static string Fmt(TimeSpan? t) => t.HasValue ? t.Value.ToString(@"hh\:mm") : "--";

    private SymbolProperties Props(string symbol, string market)
    {
        var key = market + ":" + symbol;
        // Under concurrent first calls GetOrAdd may run the factory more than once, keeping one
        // result.
        return _propertiesCache.GetOrAdd(key, _ =>
            _symbolProperties.GetSymbolProperties(symbol, market));
    }

    private MarketSchedule Schedule(string id) =>
        _scheduleCache.GetOrAdd(id, LoadSchedule);

    /// <summary>
    /// When the load throws, GetOrAdd stores nothing, so each later call for that id retries and
    /// throws again.
    /// </summary>
    private MarketSchedule LoadSchedule(string id)
    {
        var def = _definitionStore.Load(id)
            ?? throw new InvalidDataException($"Trading hours definition '{id}' not found.");
        return MarketSchedule.FromDefinition(def);
    }
}
