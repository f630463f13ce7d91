using System.Globalization;
using WELVORO.Core.Models;
using App.Text;

namespace WELVORO.Data.Loading;

/// <summary>
/// Controls deterministic ask construction from OHLC-only broker history.
///
/// This is deliberately opt-in. Many large BI5 histories expose only one price
/// series; pretending that series is both bid and ask must never silently alter
/// a backtest.
/// </summary>
public sealed class SyntheticBidAskOptions
{
    /// <summary>Environment switch that enables synthetic bid/ask.</summary>
    public const string EnabledEnvVar = "WELVORO_SYNTHETIC_BID_ASK_ENABLED";

    /// <summary>Fallback full spread in quote price units.</summary>
    public const string DefaultSpreadEnvVar = "WELVORO_SYNTHETIC_BID_ASK_SPREAD";

    /// <summary>Optional per-symbol spread overrides.</summary>
    public const string SpreadMapEnvVar = "WELVORO_SYNTHETIC_BID_ASK_SPREADS";

    private static readonly SyntheticBidAskOptions _disabled = new(enabled: false);
    private readonly IReadOnlyDictionary<string, decimal> _spreads;

    public SyntheticBidAskOptions(bool enabled, decimal? defaultSpread = null, IReadOnlyDictionary<string, decimal>? spreads = null)
    {
        Enabled = enabled;
        DefaultSpread = defaultSpread;
        // A dictionary passed by the caller keeps its own comparer, which may make ticker lookups
        // case-sensitive.
        _spreads = spreads ?? new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
    }

    public static SyntheticBidAskOptions Disabled => _disabled;
    public bool Enabled { get; }
    public decimal? DefaultSpread { get; }

    /// <summary>Stable identity for derived-tick caches.</summary>
    public string CacheIdentity => Enabled
        ? StringTable.LoadText799() + DefaultSpread?.ToString(CultureInfo.InvariantCulture) + StringTable.LoadText800() + string.Join(StringTable.LoadText798(),
            _spreads.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase).Select(entry => entry.Key + StringTable.LoadString1160() + entry.Value.ToString(CultureInfo.InvariantCulture)))
        : StringTable.LoadText797();

    /// <summary>
    /// Resolves the configured spread in quote price units for a security.
    /// Market-qualified values take precedence over ticker-only and global
    /// values. Returns false when no non-negative spread is configured.
    /// </summary>
    public bool TryResolveSpread(Symbol symbol, out decimal spread)
    {
        spread = default;
        if (!Enabled) return false;
        var market = symbol.Market.ToString(); var ticker = symbol.Ticker;
        // The market-qualified key is tried first, then the ticker-then-market key, then the
        // ticker alone, then DefaultSpread. The first key found decides, so a negative entry
        // returns false without trying the later ones.
        return _spreads.TryGetValue(market + StringTable.Literal343() + ticker, out spread) || _spreads.TryGetValue(ticker + StringTable.Literal84() + market, out spread) || _spreads.TryGetValue(ticker, out spread) ? spread >= 0m : DefaultSpread is { } fallback ? (spread = fallback) >= 0m : false;
    }

    public static SyntheticBidAskOptions FromEnvironment(string? dataFolder, string? defaultSpreadEnvVar = null, string? spreadMapEnvVar = null)
    {
        // Any value outside the accepted true spellings returns Disabled and ignores all spread
        // settings.
        if (!ParseBool(Environment.GetEnvironmentVariable(StringTable.LoadText801())))
            return Disabled;
        var spreads = ParseSpreads(Environment.GetEnvironmentVariable(spreadMapEnvVar ?? StringTable.LoadText802()));
        // The map is filled before the broker metadata, whose TryAdd calls cannot replace existing
        // keys, so environment spreads win for the same key.
        LoadSpreads(dataFolder, spreads);
        // The overridden variable is read first; an unset, blank, unparsable or negative value
        // falls through to the fixed lookup.
        var defaultSpread = ParseDecimal(Environment.GetEnvironmentVariable(defaultSpreadEnvVar ?? StringTable.LoadText803()))
            ?? ParseDecimal(Environment.GetEnvironmentVariable(StringTable.LoadText803()));
        return new(true, defaultSpread, spreads);
    }

    private static Dictionary<string, decimal> ParseSpreads(string? raw)
    {
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw)) return result;
        // Commas separate entries, so values must use '.' for decimals.
        foreach (var part in raw.Split([';', '|', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = part.IndexOf('=');
            // '=' takes precedence; without it the last ':' splits, so "A:B:0.5" gives key "A:B".
            // An empty key, an unparsable value or a negative value skips the entry, and later
            // duplicates overwrite earlier ones.
            if (equals < 0) equals = part.LastIndexOf(':');
            if (equals > 0 && decimal.TryParse(part[(equals + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= 0m)
                result[part[..equals].Trim().ToUpperInvariant()] = value;
        }
        return result;
    }

    /// <summary>Loads optional symbol-property spreads from the data root.</summary>
    private static void LoadSpreads(string? dataFolder, Dictionary<string, decimal> result)
    {
        try
        {
            foreach (var profile in new WELVORO.Core.Services.SymbolPropertiesDatabase(dataFolder).GetAll())
            {
                // Negative typical spreads are skipped.
                if (profile.TypicalSpread < 0m) continue;
                result.TryAdd(profile.Symbol.ToUpperInvariant(), profile.TypicalSpread);
                result.TryAdd((profile.Market + StringTable.Literal343() + profile.Symbol).ToUpperInvariant(), profile.TypicalSpread);
            }
        }
        catch
        {
            // Environment spreads remain usable when optional broker metadata is
            // unavailable or corrupt.
        }
    }

    private static decimal? ParseDecimal(string? raw)
        => string.IsNullOrWhiteSpace(raw) || !decimal.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < 0m ? null : value;
    /// <summary>
    /// Match is on trimmed text, ignoring case; null or blank is false.
    /// </summary>
    private static bool ParseBool(string? raw)
        => !string.IsNullOrWhiteSpace(raw) && (raw.Trim().Equals(StringTable.GetCachedString566(), StringComparison.OrdinalIgnoreCase) || raw.Trim().Equals(StringTable.LoadText805(), StringComparison.OrdinalIgnoreCase) || raw.Trim().Equals(StringTable.LoadText804(), StringComparison.OrdinalIgnoreCase) || raw.Trim().Equals(StringTable.LoadText806(), StringComparison.OrdinalIgnoreCase));
}
