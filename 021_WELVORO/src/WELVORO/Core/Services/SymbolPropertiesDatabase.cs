/*
 * Builds an in-memory lookup of per-instrument trading metadata (tick size, lot size, volume
 * limits, quote currency, futures details) from CSV files in a data folder and from an instrument
 * override store, then answers lookups keyed by "market:symbol". Load reads the headered metadata
 * files in name order, then the positional catalog file, then layers custom instruments and
 * overrides on top, and publishes all resulting tables at once as one immutable
 * SymbolPropertiesState. Each lookup reads that snapshot once. A miss falls back to the cTrader
 * row, to the futures catalog for the rithmic and cqg markets, or to generated defaults. Files
 * named after an account also yield per-account symbol sets and per-account tradable rows.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WELVORO.Core.Models;
using WELVORO.Core.Futures;

namespace WELVORO.Core.Services;

/// <summary>
/// Database for storing and managing symbol properties.
/// Supports loading from CSV files.
///
/// Catalog rows:
/// Market,Symbol,SecurityType,Description,QuoteCurrency,ContractMultiplier,MinimumPriceVariation,LotSize,PipPosition
/// followed by the optional columns Digits, MarketOpenUtc, MarketCloseUtc, an unused column, TypicalSpread,
/// MinVolume, VolumeStepLots and MaxVolume.
///
/// Other metadata files in the database folder carry a header row and are read by column name.
/// Files named after a market and an account also declare the symbols that account may trade.
/// </summary>
public sealed class SymbolPropertiesDatabase
{
    /// <summary>
    /// Root under which the metadata database subfolder sits; the same path is handed to the
    /// override store.
    /// </summary>
    private readonly string _dataFolder;
    /// <summary>
    /// Source of custom instruments and overrides; Load reads from it each time, so changes there
    /// show up only after Reload.
    /// </summary>
    private readonly InstrumentOverrideStore _instrumentOverrideStore;
    /// <summary>
    /// The whole loaded state as one immutable snapshot. Load and SetSymbolProperties replace the
    /// reference instead of mutating the tables, and volatile makes a newly assigned snapshot
    /// visible to other threads. Methods that read several tables copy the reference to a local
    /// first so they all see one version.
    /// </summary>
    private volatile SymbolPropertiesState _values = SymbolPropertiesState.Empty;

    private const string RithmicMarket = "rithmic";  // Rithmic/NinjaTrader market code
    private const string CqgMarket = "cqg";           // CQG market code

    // Column headers of a symbol properties CSV, as SymbolPropertiesCsvWriter writes them.
    public const string MarketColumn = RuntimeMetadataFiles.CatalogMarketHeader;
    public const string SymbolColumn = RuntimeMetadataFiles.CatalogSymbolHeader;
    public const string SecurityTypeColumn = RuntimeMetadataFiles.CatalogSecurityTypeHeader;
    public const string DescriptionColumn = RuntimeMetadataFiles.CatalogDescriptionHeader;
    public const string QuoteCurrencyColumn = RuntimeMetadataFiles.CatalogQuoteCurrencyHeader;
    public const string ContractMultiplierColumn = RuntimeMetadataFiles.CatalogContractMultiplierHeader;
    public const string MinimumPriceVariationColumn = RuntimeMetadataFiles.CatalogMinimumPriceVariationHeader;
    public const string LotSizeColumn = RuntimeMetadataFiles.CatalogLotSizeHeader;
    /// <summary>
    /// These literal headers have no RuntimeMetadataFiles counterpart; the headered loader reads
    /// the volume columns by the same literal text, so renaming one of these constants alone does
    /// not change what gets parsed.
    /// </summary>
    public const string MarketTickerColumn = "MARKETTICKER";
    public const string MinVolumeColumn = "MINVOLUME";
    public const string MaxVolumeColumn = "MAXVOLUME";
    public const string PriceMagnifierColumn = "PRICEMAGNIFIER";
    public const string DigitsColumn = RuntimeMetadataFiles.CatalogDigitsHeader;
    public const string PipPositionColumn = RuntimeMetadataFiles.CatalogPipPositionHeader;
    public const string VolumeStepLotsColumn = "VOLUMESTEPLOTS";
    public const string TradingHoursDefinitionIdColumn = RuntimeMetadataFiles.CatalogTradingHoursIdHeader;
    public const string ExchangeColumn = RuntimeMetadataFiles.CatalogExchangeHeader;
    public const string RootSymbolColumn = RuntimeMetadataFiles.CatalogRootSymbolHeader;
    public const string ContractMonthColumn = RuntimeMetadataFiles.CatalogContractMonthHeader;
    public const string ExpirationDateColumn = RuntimeMetadataFiles.CatalogExpirationDateHeader;
    public const string TickValueColumn = RuntimeMetadataFiles.CatalogTickValueHeader;
    public const string InitialMarginPerContractColumn = RuntimeMetadataFiles.CatalogInitialMarginHeader;
    public const string MaintenanceMarginPerContractColumn = RuntimeMetadataFiles.CatalogMaintenanceMarginHeader;
    public const string SettlementMethodColumn = RuntimeMetadataFiles.CatalogSettlementMethodHeader;


    /// <summary>
    /// Loads everything synchronously, so construction reads the database folder and may write the
    /// default catalog file to disk before it returns.
    /// </summary>
    public SymbolPropertiesDatabase(string dataFolder)
    {
        _dataFolder = dataFolder;
        _instrumentOverrideStore = new InstrumentOverrideStore(dataFolder);
        Load();
    }

    /// <summary>
    /// Gets symbol properties by symbol and market.
    /// Lookup order: exact market match, catalog futures for the metadata markets,
    /// the cTrader row for any other market, the plain symbol name, and finally defaults.
    /// </summary>
    public SymbolProperties GetSymbolProperties(string symbol, string market = "ctrader")
    {
        // Take the table once so a concurrent Reload cannot mix two versions within one lookup.
        var properties = _values.Properties;
        // Keys compare case-insensitively, e.g. "ctrader:EURUSD" also matches "CTRADER:eurusd";
        // the market is used untrimmed here.
        var exactMatchToken = market + ":" + symbol;

        // First try exact match
        if (properties.TryGetValue(exactMatchToken, out var result))
            return result;

        // For rithmic and cqg a miss goes to the futures catalog and never to a cTrader row. For
        // any other non-cTrader market the cTrader row is reused as-is, e.g. market "demo" with
        // EURUSD returns the "ctrader:EURUSD" entry, whose Market is still ctrader.
        if (IsMetadataMarket(market))
        {
            // Declared futures of the metadata markets come from the catalog.
            if (TryCreateCatalogFuturesProperties(symbol, market, out var catalogResult))
                return catalogResult;
        }
        else if (!string.Equals(market, "ctrader", StringComparison.OrdinalIgnoreCase))
        {
            // Try exact match with cTrader market
            if (properties.TryGetValue("ctrader:" + symbol, out result))
                return result;
        }

        // Try cTrader-style format (just symbol name)
        if (properties.TryGetValue(symbol, out result))
            return result;

        // Return default symbol properties if not found
        return SymbolProperties.CreateDefault(symbol, GetSecurityType(symbol));
    }

    /// <summary>
    /// Resolves properties for a declared futures instrument.
    /// An exact row wins when it is a futures row; otherwise the futures catalog is used.
    /// </summary>
    public bool TryGetFuturesContractProperties(string symbol, string market, out SymbolProperties properties)
    {
        // Placeholder for the out value; callers must check the return value before they use
        // properties.
        properties = null!;

        // A blank symbol or market fails at once, without touching the catalog.
        if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(market))
            return false;

        var exactMatchToken = market + ":" + symbol;
        // An exact row blocks the catalog. If it exists but is not a Future the method returns
        // false instead of trying the catalog, so a non-futures row under the same key hides any
        // catalog contract.
        if (_values.Properties.TryGetValue(exactMatchToken, out var explicitRow))
        {
            if (explicitRow.SecurityType != SecurityType.Future)
                return false;
            properties = explicitRow;
            return true;
        }

        // The catalog gets the trimmed market and the current UTC date, so the contract a symbol
        // resolves to can change from day to day; the exact-key check above used the untrimmed
        // market.
        if (!WELVORO.Core.Futures.FuturesSymbolProperties.TryCreateFromCatalog(
                symbol,
                market.Trim(),
                DateOnly.FromDateTime(DateTime.UtcNow),
                out var catalogProperties))
        {
            return false;
        }

        properties = catalogProperties;
        return true;
    }

    /// <summary>
    /// Returns exact symbol properties only (no fallback).
    /// </summary>
    public bool TryGetExactSymbolProperties(string symbol, string market, out SymbolProperties properties)
    {
        // Looks only in the combined table, which includes custom instruments and overrides; there
        // is no cTrader, catalog or default fallback.
        if (_values.Properties.TryGetValue(market + ":" + symbol, out var explicitProperties))
        {
            properties = explicitProperties;
            return true;
        }

        properties = null!;
        return false;
    }

    /// <summary>
    /// Account-scoped lookup over rows that came from this market's account file for this account,
    /// passed IsValidSymbolProperties and had overrides merged in.
    /// </summary>
    public bool TryGetExactSymbolProperties(string symbol, string market, string accountId, out SymbolProperties properties)
    {
        if (!string.IsNullOrWhiteSpace(symbol))
        {
            // Market and account id are checked first because GetAccountSymbolKey calls Trim on
            // them.
            if (!string.IsNullOrWhiteSpace(market) &&
                !string.IsNullOrWhiteSpace(accountId) &&
                _values.AccountProperties.TryGetValue(GetAccountSymbolKey(market, accountId, symbol), out var accountProperties))
            {
                properties = accountProperties;
                return true;
            }
        }

        properties = null!;
        return false;
    }

    /// <summary>
    /// Returns the symbol names listed in this market's account file. Unlike the account property
    /// table, the set also names rows that failed validation.
    /// </summary>
    public bool TryGetAccountSymbols(string market, string accountId, out IReadOnlySet<string> symbols)
    {
        if (!string.IsNullOrWhiteSpace(market) &&
            !string.IsNullOrWhiteSpace(accountId) &&
            _values.AccountSymbols.TryGetValue(GetAccountSymbolsKey(market, accountId), out var accountSymbols))
        {
            symbols = accountSymbols;
            return true;
        }

        // A miss yields a fresh empty set, so callers can enumerate without a null check.
        symbols = new HashSet<string>();
        return false;
    }

    /// <summary>
    /// Returns exact symbol-level trading properties only.
    /// </summary>
    public bool TryGetExactTradingProperties(string symbol, string market, out SymbolProperties properties)
    {
        // ExactTradingProperties holds only rows that passed IsValidSymbolProperties (catalog rows
        // also needed explicit volume limits), with overrides merged in but without custom
        // instruments.
        if (_values.ExactTradingProperties.TryGetValue(market + ":" + symbol, out var resolved))
        {
            properties = resolved;
            return true;
        }

        properties = null!;
        return false;
    }

    public bool TryGetExactTradingProperties(string symbol, string market, string accountId, out SymbolProperties properties)
    {
        // Delegates to the account-scoped exact lookup, whose table already holds only validated
        // trading rows.
        return TryGetExactSymbolProperties(symbol, market, accountId, out properties);
    }

    /// <summary>
    /// Gets the metadata base for a symbol, always preferring shipped definitions over custom overrides.
    /// </summary>
    public SymbolProperties GetBaseSymbolProperties(string symbol, string market = "ctrader")
    {
        // Resolves against the file-loaded rows only, before any override or custom instrument,
        // using the same fallback chain as GetSymbolProperties.
        return ResolveExisting(_values.BaseProperties, symbol, market);
    }

    /// <summary>
    /// Returns the metadata base used by an instrument override, falling back to shipped metadata
    /// or generated category defaults for unseen symbols.
    /// </summary>
    public SymbolProperties GetInstrumentOverrideBase(string symbol, string market)
    {
        // One snapshot for both tables, so the custom and shipped lookups come from the same load.
        var values = _values;
        // A custom instrument's merged definition is its own base. Anything else resolves from the
        // shipped rows, e.g. an override on a symbol no file mentions gets CreateDefault with a
        // security type guessed from the symbol text.
        if (!values.CustomDefinitions.TryGetValue(market + ":" + symbol, out var customBase))
            return ResolveExisting(values.BaseProperties, symbol, market);

        return customBase;
    }

    /// <summary>
    /// Returns an exact shipped symbol definition without applying fallbacks.
    /// </summary>
    public bool TryGetExactBaseSymbolProperties(string symbol, string market, out SymbolProperties properties)
    {
        if (_values.BaseProperties.TryGetValue(market + ":" + symbol, out var baseProperties))
        {
            properties = baseProperties;
            return true;
        }

        properties = null!;
        return false;
    }

    /// <summary>
    /// Indicates whether an exact instrument override exists, or a cTrader override that
    /// applies to a market without its own row.
    /// </summary>
    public bool HasInstrumentOverride(string symbol, string market)
    {
        // The override keys and the property table are read from the same snapshot.
        var snapshot = _values;
        var overriddenKeys = snapshot.OverriddenKeys;
        if (overriddenKeys.Count == 0)
            return false;

        var exactKey = market + ":" + symbol;
        if (overriddenKeys.Contains(exactKey))
            return true;

        // A cTrader key has already failed the exact check, and there is no further row to inherit
        // from.
        if (string.Equals(market, "ctrader", StringComparison.OrdinalIgnoreCase))
            return false;

        // rithmic and cqg never inherit cTrader overrides, in line with GetSymbolProperties, which
        // never falls back to cTrader rows for them.
        if (IsMetadataMarket(market))
            return false;

        // A market with its own row does not resolve through the cTrader row, so a cTrader
        // override does not reach it; e.g. if "demo:EURUSD" exists, a "ctrader:EURUSD" override is
        // not reported for demo.
        if (snapshot.Properties.ContainsKey(exactKey))
            return false;

        // Otherwise this market resolves through the cTrader row, so an override on that row
        // counts.
        return overriddenKeys.Contains("ctrader:" + symbol);
    }

    /// <summary>
    /// Gets the contract multiplier for a symbol.
    /// </summary>
    public decimal GetContractMultiplier(string symbol, string market = "ctrader")
    {
        // Each single-value getter runs the full fallback chain, so an unknown symbol returns the
        // default row's value instead of failing.
        return GetSymbolProperties(symbol, market).ContractMultiplier;
    }

    /// <summary>
    /// Gets the lot size for a symbol.
    /// </summary>
    public decimal GetLotSize(string symbol, string market = "ctrader")
    {
        return GetSymbolProperties(symbol, market).LotSize;
    }

    /// <summary>
    /// Gets the minimum price variation (tick size) for a symbol.
    /// </summary>
    public decimal GetMinimumPriceVariation(string symbol, string market = "ctrader")
    {
        return GetSymbolProperties(symbol, market).MinimumPriceVariation;
    }

    /// <summary>
    /// Sets symbol properties manually.
    /// </summary>
    public void SetSymbolProperties(SymbolProperties properties)
    {
        // Copy-on-write: the current table is copied with the new entry and a new snapshot
        // replaces the old one, so code already holding the previous snapshot is unaffected. The
        // entry lives only in memory and disappears at the next Load or Reload.
        var snapshot = _values;
        var key = properties.Market + ":" + properties.Symbol;
        var updatedProperties = new Dictionary<string, SymbolProperties>(
            snapshot.Properties,
            StringComparer.OrdinalIgnoreCase)
        {
            [key] = properties
        };
        // Only the combined table changes; the base, trading and account tables keep their loaded
        // values, so the exact trading lookups do not see this entry.
        _values = snapshot with { Properties = updatedProperties };
    }

    /// <summary>
    /// Gets all available symbols.
    /// </summary>
    public IEnumerable<string> GetAllSymbols()
    {
        // Distinct uses the default case-sensitive comparer, so one symbol spelled with different
        // case under two markets is listed twice.
        return _values.Properties.Values.Select(p => p.Symbol).Distinct();
    }

    /// <summary>
    /// Gets all symbol properties.
    /// </summary>
    public IEnumerable<SymbolProperties> GetAll()
    {
        // The values of the current snapshot's combined table; a later Load or SetSymbolProperties
        // publishes a new table instead of changing this one.
        return _values.Properties.Values;
    }

    /// <summary>
    /// Reloads symbol properties from disk.
    /// </summary>
    public void Reload()
    {
        // The event fires only after the new snapshot is published, so handlers that query the
        // database see reloaded data; an exception from Load means the event is not raised.
        Load();
        Reloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised after symbol properties have been reloaded from disk.
    /// </summary>
    public event EventHandler? Reloaded;

    /// <summary>
    /// Every table is built in local dictionaries and _values is assigned once at the end, so
    /// readers never see a half-loaded state; if anything throws before that, the previous snapshot
    /// stays.
    /// </summary>
    private void Load()
    {
        var baseProperties = new Dictionary<string, SymbolProperties>(StringComparer.OrdinalIgnoreCase);
        var exactTradingProperties = new Dictionary<string, SymbolProperties>(StringComparer.OrdinalIgnoreCase);
        var loadedAccountProperties = new Dictionary<string, SymbolProperties>(StringComparer.OrdinalIgnoreCase);
        var accountSymbols = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // File rows fill the base and trading tables, and rows from account files also fill the
        // account tables.
        LoadMetadataFolder(baseProperties, exactTradingProperties, loadedAccountProperties, accountSymbols);

        // Copied before the custom pass so that baseProperties keeps the shipped values returned
        // by GetBaseSymbolProperties and TryGetExactBaseSymbolProperties.
        var properties = new Dictionary<string, SymbolProperties>(baseProperties, StringComparer.OrdinalIgnoreCase);
        var accountProperties = new Dictionary<string, SymbolProperties>(loadedAccountProperties, StringComparer.OrdinalIgnoreCase);

        // Overrides are merged into the validated trading and account rows in place; these two
        // tables never receive custom instruments.
        ApplyInstrumentOverrides(exactTradingProperties);
        ApplyInstrumentOverrides(accountProperties);

        var overriddenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var customDefinitions = new Dictionary<string, SymbolProperties>(StringComparer.OrdinalIgnoreCase);
        // Custom instruments and overrides are written into the combined table, recording which
        // keys they touched and which are custom definitions.
        LoadCustomProperties(properties, overriddenKeys, customDefinitions);

        _values = new SymbolPropertiesState(
            baseProperties,
            customDefinitions,
            properties,
            exactTradingProperties,
            accountProperties,
            accountSymbols.ToDictionary(entry => entry.Key, entry => (IReadOnlySet<string>)entry.Value, StringComparer.OrdinalIgnoreCase),
            overriddenKeys);
    }

    private void LoadMetadataFolder(
        Dictionary<string, SymbolProperties> baseProperties,
        Dictionary<string, SymbolProperties> exactTradingProperties,
        Dictionary<string, SymbolProperties> accountProperties,
        Dictionary<string, HashSet<string>> accountSymbols)
    {
        // Everything lives in one database subfolder. If that folder is missing there are no
        // headered files, and a default catalog is written and then loaded.
        var currentFolder = Path.Combine(_dataFolder, RuntimeMetadataFiles.DatabaseFolderName);
        // The catalog is left out here and loaded last. The other files are sorted by name
        // ignoring case, so when two files define the same market:symbol the one later in that
        // order wins every time.
        var metadataFiles = Directory.Exists(currentFolder)
            ? Directory.GetFiles(currentFolder, RuntimeMetadataFiles.CsvFilePattern)
                .Where(file => !string.Equals(Path.GetFileName(file), RuntimeMetadataFiles.CatalogFile, StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : Array.Empty<string>();

        foreach (var metadataFile in metadataFiles)
        {
            // Only files whose names parse as an account file contribute account tables; the rest
            // load as plain metadata.
            var isAccountFile = TryParseAccountFileName(metadataFile, out var accountMarket, out var accountId);
            LoadHeaderedMetadataFile(
                metadataFile,
                baseProperties,
                exactTradingProperties,
                accountProperties,
                accountSymbols,
                isAccountFile ? accountMarket : null,
                isAccountFile ? accountId : null);
        }

        var catalogFile = Path.Combine(currentFolder, RuntimeMetadataFiles.CatalogFile);
        // Writing the default catalog creates the folder if needed; the new file is then read like
        // any other catalog.
        if (!File.Exists(catalogFile))
            WriteMetadataFile(catalogFile);

        // Catalog rows come after all headered files, so they replace matching rows and keep only
        // the earlier positive MinVolume and VolumeStepLots.
        LoadCsvSymbolProperties(catalogFile, baseProperties, exactTradingProperties);
    }

    private void LoadCsvSymbolProperties(
        string filePath,
        Dictionary<string, SymbolProperties> properties,
        Dictionary<string, SymbolProperties> exactTradingProperties)
    {
        if (!File.Exists(filePath)) return;

        foreach (var parts in ParseCsvFile(filePath))
        {
            // Rows that are empty, start with #, contain only blanks, repeat the header or have
            // fewer than the nine required columns are skipped. A blank line arrives from
            // ParseCsvFile as one empty field and is caught by the blank check.
            if (parts.Length == 0) continue;
            if (parts[0].TrimStart().StartsWith('#')) continue;
            if (parts.All(string.IsNullOrWhiteSpace)) continue;
            if (IsHeaderRow(parts)) continue;
            if (parts.Length < 9) continue;

            // A parse failure in any required numeric column is logged and skips only this row.
            try
            {
                // Required columns are positional. decimal.Parse and int.Parse use the invariant
                // culture and throw on text such as "abc", which the catch below turns into a
                // warning.
                var symbolProperties = new SymbolProperties
                {
                    Market = parts[0].Trim(),
                    Symbol = parts[1].Trim(),
                    SecurityType = ParseSecurityType(parts[2].Trim()),
                    Description = parts[3].Trim(),
                    QuoteCurrency = parts[4].Trim(),
                    ContractMultiplier = decimal.Parse(parts[5].Trim(), CultureInfo.InvariantCulture),
                    MinimumPriceVariation = decimal.Parse(parts[6].Trim(), CultureInfo.InvariantCulture),
                    LotSize = decimal.Parse(parts[7].Trim(), CultureInfo.InvariantCulture),
                    PipPosition = int.Parse(parts[8].Trim(), CultureInfo.InvariantCulture)
                };

                // Optional: Digits (column 9), may be blank.
                if (parts.Length > 9 && int.TryParse(parts[9].Trim(), out var digits))
                    symbolProperties = symbolProperties with { Digits = digits };

                // Optional timing columns so metadata can carry public-source sessions.
                if (parts.Length > 10 && TimeSpan.TryParse(parts[10].Trim(), out var marketOpenUtc))
                    symbolProperties = symbolProperties with { MarketOpenUtc = marketOpenUtc };

                // Column 12 is never read. An optional cell that fails to parse leaves the
                // property's default in place.
                if (parts.Length > 11 && TimeSpan.TryParse(parts[11].Trim(), out var marketCloseUtc))
                    symbolProperties = symbolProperties with { MarketCloseUtc = marketCloseUtc };

                // The typical spread is read from column 13 with the invariant culture.
                if (parts.Length > 13 && decimal.TryParse(parts[13].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var typicalSpread))
                    symbolProperties = symbolProperties with { TypicalSpread = typicalSpread };

                // Optional: volume limits (columns 14-16)
                decimal minVol = decimal.Zero, stepLots = decimal.Zero, maxVol = decimal.Zero;
                // Volume limits count only when columns 14 to 16 all parse, min and step are
                // positive and max is at least min. For example 0.01, 0.01, 100 qualifies, while
                // 0.01, 0.01, 0 does not, and then none of the three is set. The row needs at
                // least 17 columns.
                var hasVolumeLimits = parts.Length > 16
                    && decimal.TryParse(parts[14].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out minVol)
                    && minVol > decimal.Zero
                    && decimal.TryParse(parts[15].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out stepLots)
                    && stepLots > decimal.Zero
                    && decimal.TryParse(parts[16].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out maxVol)
                    && maxVol >= minVol;
                if (hasVolumeLimits)
                {
                    symbolProperties = symbolProperties with { MinVolume = minVol, VolumeStepLots = stepLots, MaxVolume = maxVol };
                }

                var key = symbolProperties.Market + ":" + symbolProperties.Symbol;

                // Keep volume limits already loaded for this key from the other metadata files.
                if (properties.TryGetValue(key, out var existingProps))
                {
                    // Positive values already loaded from a headered file override the catalog's
                    // own min and step, even when the catalog row has limits; MaxVolume is not
                    // carried over.
                    if (existingProps.MinVolume > decimal.Zero)
                        symbolProperties = symbolProperties with { MinVolume = existingProps.MinVolume };
                    if (existingProps.VolumeStepLots > decimal.Zero)
                        symbolProperties = symbolProperties with { VolumeStepLots = existingProps.VolumeStepLots };
                }

                // The catalog row replaces the earlier base entry. If it does not qualify for
                // trading, any trading entry a headered file stored under this key stays.
                properties[key] = symbolProperties;

                // Only rows with explicit volume limits and consistent values are tradable as-is.
                if (hasVolumeLimits && IsValidSymbolProperties(symbolProperties))
                    exactTradingProperties[key] = symbolProperties;
            }
            catch (Exception ex)
            {
                // The row is echoed as its fields joined with commas; any quoting from the source
                // file is lost.
                Console.Error.WriteLine("Warning: Failed to parse symbol definition: " + string.Join(',', parts) + " - " + ex.Message);
            }
        }
    }

    private static bool IsHeaderRow(string[] parts)
    {
        // A header row is recognised by its first two columns alone, compared ignoring case and
        // surrounding spaces.
        return parts.Length >= 2 &&
            string.Equals(parts[0].Trim(), RuntimeMetadataFiles.CatalogMarketHeader, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(parts[1].Trim(), RuntimeMetadataFiles.CatalogSymbolHeader, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads a metadata file whose columns are identified by a header row. When the file belongs
    /// to an account, its symbols are also recorded as that account's tradable symbols.
    /// </summary>
    private void LoadHeaderedMetadataFile(
        string filePath,
        Dictionary<string, SymbolProperties> baseProperties,
        Dictionary<string, SymbolProperties> exactTradingProperties,
        Dictionary<string, SymbolProperties> accountProperties,
        Dictionary<string, HashSet<string>> accountSymbols,
        string? accountMarket,
        string? accountId)
    {
        if (!File.Exists(filePath))
            return;

        // The rows are read into a list because the header is found first and the data rows are
        // read afterwards; a malformed quote throws here, before any row is used.
        var csvLines = ParseCsvFile(filePath).ToList();

        // The header is the first row that is not empty, not blank and not a # comment.
        var headerLineIndex = csvLines.FindIndex(items =>
            items.Length != 0 &&
            !items.All(string.IsNullOrWhiteSpace) &&
            !items[0].TrimStart().StartsWith('#'));
        if (headerLineIndex < 0)
            return;

        var headerItems = csvLines[headerLineIndex];
        // A file whose header has no security type column is ignored entirely, so other CSV files
        // in the folder without that column contribute nothing.
        if (!headerItems.Any(item => string.Equals(item.Trim(), RuntimeMetadataFiles.CatalogSecurityTypeHeader, StringComparison.OrdinalIgnoreCase)))
            return;

        // Header names map to column indexes ignoring case; if a name repeats, the last column
        // with that name wins.
        var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headerItems.Length; i++)
            headers[headerItems[i].Trim()] = i;

        // Market and symbol columns are required; without either one the whole file is skipped.
        if (!headers.ContainsKey(RuntimeMetadataFiles.CatalogMarketHeader))
            return;
        if (!headers.ContainsKey(RuntimeMetadataFiles.CatalogSymbolHeader))
            return;

        foreach (var lineItems in csvLines.Skip(headerLineIndex + 1))
        {
            if (lineItems.Length == 0) continue;
            if (lineItems.All(string.IsNullOrWhiteSpace)) continue;
            if (lineItems[0].TrimStart().StartsWith('#')) continue;
            // Rows shorter than the header are skipped even when the missing columns would not be
            // read, so trailing empty fields must still be present.
            if (lineItems.Length < headerItems.Length) continue;

            try
            {
                // Missing or empty cells fall back to defaults: text to empty (the description to
                // the symbol), numbers to zero, PipPosition and Digits to -1, and optional fields
                // to null.
                var market = ReadString(lineItems, headers, RuntimeMetadataFiles.CatalogMarketHeader, "");
                var symbol = ReadString(lineItems, headers, RuntimeMetadataFiles.CatalogSymbolHeader, "");
                var securityTypeText = ReadString(lineItems, headers, RuntimeMetadataFiles.CatalogSecurityTypeHeader, "");
                var description = ReadString(lineItems, headers, RuntimeMetadataFiles.CatalogDescriptionHeader, symbol);
                var quoteCurrency = ReadString(lineItems, headers, RuntimeMetadataFiles.CatalogQuoteCurrencyHeader, "");
                var securityType = ParseSecurityType(securityTypeText);

                // Crypto rows trade all seven days; every other type trades Monday to Friday.
                var symbolProperties = new SymbolProperties
                {
                    Market = market,
                    Symbol = symbol,
                    SecurityType = securityType,
                    TradingDays = securityType == SecurityType.Crypto
                        ? Enum.GetValues<DayOfWeek>()
                        : new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday },
                    Description = description,
                    QuoteCurrency = quoteCurrency,
                    ContractMultiplier = ReadDecimal(lineItems, headers, RuntimeMetadataFiles.CatalogContractMultiplierHeader, decimal.Zero),
                    MinimumPriceVariation = ReadDecimal(lineItems, headers, RuntimeMetadataFiles.CatalogMinimumPriceVariationHeader, decimal.Zero),
                    LotSize = ReadDecimal(lineItems, headers, RuntimeMetadataFiles.CatalogLotSizeHeader, decimal.Zero),
                    MinVolume = ReadDecimal(lineItems, headers, "MINVOLUME", decimal.Zero),
                    VolumeStepLots = ReadDecimal(lineItems, headers, "VOLUMESTEPLOTS", decimal.Zero),
                    MaxVolume = ReadDecimal(lineItems, headers, "MAXVOLUME", decimal.Zero),
                    PipPosition = ReadInt(lineItems, headers, RuntimeMetadataFiles.CatalogPipPositionHeader, -1),
                    Digits = ReadInt(lineItems, headers, RuntimeMetadataFiles.CatalogDigitsHeader, -1),
                    TradingHoursDefinitionId = ReadOptionalString(lineItems, headers, RuntimeMetadataFiles.CatalogTradingHoursIdHeader),
                    Exchange = ReadOptionalString(lineItems, headers, RuntimeMetadataFiles.CatalogExchangeHeader),
                    RootSymbol = ReadOptionalString(lineItems, headers, RuntimeMetadataFiles.CatalogRootSymbolHeader),
                    ContractMonth = ReadOptionalInt(lineItems, headers, RuntimeMetadataFiles.CatalogContractMonthHeader),
                    ExpirationDate = ReadOptionalDate(lineItems, headers, RuntimeMetadataFiles.CatalogExpirationDateHeader),
                    TickValue = ReadOptionalDecimal(lineItems, headers, RuntimeMetadataFiles.CatalogTickValueHeader),
                    InitialMarginPerContract = ReadOptionalDecimal(lineItems, headers, RuntimeMetadataFiles.CatalogInitialMarginHeader),
                    MaintenanceMarginPerContract = ReadOptionalDecimal(lineItems, headers, RuntimeMetadataFiles.CatalogMaintenanceMarginHeader),
                    SettlementMethod = ReadOptionalString(lineItems, headers, RuntimeMetadataFiles.CatalogSettlementMethodHeader)
                };

                // rithmic and cqg rows without an explicit trading hours id get one from the
                // futures catalog, which may still be null.
                if (symbolProperties.TradingHoursDefinitionId == null && IsMetadataMarket(symbolProperties.Market))
                    symbolProperties = symbolProperties with { TradingHoursDefinitionId = ResolveTradingHoursId(symbolProperties) };

                var key = symbolProperties.Market + ":" + symbolProperties.Symbol;
                // Every parsed row enters the base table whether or not it is valid, replacing any
                // row with the same key from an earlier file.
                baseProperties[key] = symbolProperties;

                // Only rows whose market matches the market in the file name join the account's
                // symbol set. The set is filled before validation, so it also names rows that are
                // not tradable.
                if (accountId != null &&
                    !string.IsNullOrWhiteSpace(symbolProperties.Symbol) &&
                    string.Equals(symbolProperties.Market, accountMarket, StringComparison.OrdinalIgnoreCase))
                {
                    var accountSymbolsKey = GetAccountSymbolsKey(symbolProperties.Market, accountId);
                    if (!accountSymbols.TryGetValue(accountSymbolsKey, out var symbols))
                    {
                        symbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        accountSymbols[accountSymbolsKey] = symbols;
                    }

                    symbols.Add(symbolProperties.Symbol.Trim());
                }

                // Rows that fail validation stay in the base table but go into neither the trading
                // table nor the account table.
                if (!IsValidSymbolProperties(symbolProperties))
                    continue;

                // Unlike a catalog row, a headered row only needs to pass validation, because its
                // volume columns are part of that check.
                exactTradingProperties[key] = symbolProperties;

                if (accountId != null &&
                    string.Equals(symbolProperties.Market, accountMarket, StringComparison.OrdinalIgnoreCase))
                {
                    // Account rows are keyed by market, account id and symbol, so the same symbol
                    // can carry different values for each account.
                    accountProperties[GetAccountSymbolKey(symbolProperties.Market, accountId, symbolProperties.Symbol)] = symbolProperties;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Warning: Failed to parse symbol definition: " + string.Join(',', lineItems) + " - " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Works in two passes over the combined table: custom instruments first, then overrides, so an
    /// override can change a custom instrument.
    /// </summary>
    private void LoadCustomProperties(
        Dictionary<string, SymbolProperties> properties,
        HashSet<string> overriddenKeys,
        Dictionary<string, SymbolProperties> customDefinitions)
    {
        // Instruments are handled in store order and each is written back before the next one, so
        // a later instrument can use an earlier one as its source.
        foreach (var instrument in _instrumentOverrideStore.LoadCustomInstruments())
        {
            if (string.IsNullOrWhiteSpace(instrument.Market) || string.IsNullOrWhiteSpace(instrument.Symbol))
                continue;

            // Without a source market, the source symbol is looked up as a cTrader row.
            var sourceMarket = string.IsNullOrWhiteSpace(instrument.SourceMarket)
                ? "ctrader"
                : instrument.SourceMarket;

            // An instrument references itself when its raw source market and source symbol equal
            // its own market and symbol, compared ignoring case.
            var referencesItself = !string.IsNullOrWhiteSpace(instrument.SourceSymbol) &&
                string.Equals(instrument.SourceMarket, instrument.Market, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(instrument.SourceSymbol, instrument.Symbol, StringComparison.OrdinalIgnoreCase);

            SymbolProperties sourceProperties;
            // A real source resolves through the usual fallback chain, so an unknown source yields
            // a default row and not an error.
            if (!string.IsNullOrWhiteSpace(instrument.SourceSymbol) && !referencesItself)
            {
                sourceProperties = ResolveExisting(properties, instrument.SourceSymbol, sourceMarket);
            }
            else
            {
                // Instruments that reference themselves or have no source symbol start from
                // defaults; the self-referencing case also logs a warning.
                if (referencesItself)
                {
                    Console.Error.WriteLine(
                        $"Warning: Failed to apply built-in override {instrument.Market}:{instrument.Symbol} - ");
                }

                // An explicit security type wins; otherwise the type is guessed from the symbol
                // text.
                var securityType = instrument.SecurityType
                    ?? GetSecurityType(instrument.Symbol);
                sourceProperties = SymbolProperties.CreateDefault(instrument.Symbol, securityType);
            }

            // The merged result always takes the instrument's own market and symbol, whatever
            // those of the source were.
            var mergedProperties = SymbolPropertiesOverrideMerger.Apply(sourceProperties, instrument) with {
                Market = instrument.Market,
                Symbol = instrument.Symbol
            };
            var key = instrument.Market + ":" + instrument.Symbol;

            // Stored in the combined table, recorded as a custom definition for
            // GetInstrumentOverrideBase, and marked for HasInstrumentOverride.
            properties[key] = mergedProperties;
            customDefinitions[key] = mergedProperties;
            overriddenKeys.Add(key);
        }

        foreach (var instrumentOverride in _instrumentOverrideStore.LoadOverrides())
        {
            if (string.IsNullOrWhiteSpace(instrumentOverride.Market) || string.IsNullOrWhiteSpace(instrumentOverride.Symbol))
                continue;

            var key = instrumentOverride.Market + ":" + instrumentOverride.Symbol;
            // The override merges onto the current combined row, which may already be a custom
            // instrument, or else onto whatever the fallback chain yields; a key that did not
            // exist yet is added.
            if (!properties.TryGetValue(key, out var baseProperties))
                baseProperties = ResolveExisting(properties, instrumentOverride.Symbol, instrumentOverride.Market);

            var mergedProperties = SymbolPropertiesOverrideMerger.Apply(baseProperties, instrumentOverride) with {
                Market = instrumentOverride.Market,
                Symbol = instrumentOverride.Symbol
            };

            // Overrides are not recorded as custom definitions, so GetInstrumentOverrideBase still
            // returns the shipped base for them.
            properties[key] = mergedProperties;
            overriddenKeys.Add(key);
        }
    }

    /// <summary>
    /// Applies instrument overrides to every entry whose market and symbol match the override,
    /// keeping the entry's own market and symbol.
    /// </summary>
    private void ApplyInstrumentOverrides(Dictionary<string, SymbolProperties> properties)
    {
        // An empty table has nothing to match, so the override store is not read.
        if (properties.Count == 0)
            return;

        foreach (var overrideEntry in _instrumentOverrideStore.LoadOverrides())
        {
            if (string.IsNullOrWhiteSpace(overrideEntry.Market) || string.IsNullOrWhiteSpace(overrideEntry.Symbol))
                continue;

            // Matching uses each entry's Market and Symbol values, not its key, so the account
            // table, keyed by market, account and symbol, is matched too. Keys are collected first
            // because the dictionary is written inside the loop.
            var matchingKeys = properties
                .Where(entry =>
                    string.Equals(entry.Value.Market, overrideEntry.Market, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(entry.Value.Symbol, overrideEntry.Symbol, StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Key)
                .ToArray();

            foreach (var key in matchingKeys)
            {
                var existing = properties[key];
                // Only existing keys are rewritten and each keeps its own market and symbol; no
                // entries are added here.
                properties[key] = SymbolPropertiesOverrideMerger.Apply(existing, overrideEntry) with
                {
                    Market = existing.Market,
                    Symbol = existing.Symbol
                };
            }
        }
    }

    /// <summary>
    /// Same fallback chain as GetSymbolProperties but over a given table, so it can resolve against
    /// the shipped rows or against a table that is still being built.
    /// </summary>
    private static SymbolProperties ResolveExisting(IReadOnlyDictionary<string, SymbolProperties> properties, string symbol, string market)
    {
        if (properties.TryGetValue(market + ":" + symbol, out var result))
            return result;

        if (IsMetadataMarket(market))
        {
            if (TryCreateCatalogFuturesProperties(symbol, market, out result))
                return result;
        }
        else if (!string.Equals(market, "ctrader", StringComparison.OrdinalIgnoreCase))
        {
            if (properties.TryGetValue("ctrader:" + symbol, out result))
                return result;
        }

        // The bare-symbol key is the last table lookup before defaults.
        if (properties.TryGetValue(symbol, out result))
            return result;

        return SymbolProperties.CreateDefault(symbol, GetSecurityType(symbol));
    }

    private static bool IsMetadataMarket(string? market)
    {
        // Trimmed and case-insensitive, so " CQG " counts as cqg.
        var normalized = market?.Trim();
        return string.Equals(normalized, RithmicMarket, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, CqgMarket, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryCreateCatalogFuturesProperties(string symbol, string? market, out SymbolProperties properties)
    {
        // Any market other than cqg is looked up in the rithmic catalog.
        var catalogMarket = string.Equals(market?.Trim(), CqgMarket, StringComparison.OrdinalIgnoreCase)
            ? CqgMarket
            : RithmicMarket;

        // The current UTC date is passed to the catalog, so the result can depend on the day of
        // the call.
        return WELVORO.Core.Futures.FuturesSymbolProperties.TryCreateFromCatalog(
            symbol,
            catalogMarket,
            DateOnly.FromDateTime(DateTime.UtcNow),
            out properties);
    }

    /// <summary>
    /// Parses a single CSV file lazily, row by row: commas delimit fields and newlines
    /// delimit rows unless quoted, and doubled quotes inside a quoted field stand for a
    /// literal quote. This allows descriptions containing commas to parse correctly.
    /// </summary>
    internal static IEnumerable<string[]> ParseCsvFile(string filePath)
    {
        // As this is an iterator, the file opens on the first MoveNext and stays open until
        // enumeration ends or the enumerator is disposed.
        using var reader = new StreamReader(filePath);
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        int ch;
        while ((ch = reader.Read()) >= 0)
        {
            char c = (char)ch;
            // A quote opens a quoted field when it is the first character of the field; the quote
            // itself is not kept.
            if (c == '"' && current.Length == 0 && !inQuotes)
            {
                // Start of a quoted field.
                inQuotes = true;
                continue;
            }

            if (c == '"')
            {
                // Inside quotes a doubled quote yields one literal quote, e.g. "a""b" parses to
                // a"b.
                if (inQuotes && reader.Peek() == '"')
                {
                    // Escaped quote inside a quoted field
                    current.Append(c);
                    reader.Read();
                    continue;
                }

                // Any other quote toggles quoting and is dropped, so a quote in the middle of an
                // unquoted field starts a quoted run.
                inQuotes = !inQuotes;
                continue;
            }

            // An unquoted comma, CR or LF ends a field, and CRLF is consumed as a single line
            // break.
            if (!inQuotes && (c == ',' || c == '\r' || c == '\n'))
            {
                if (c == '\r' && reader.Peek() == '\n')
                    reader.Read();

                // Every field is trimmed, quoted ones too, so spaces at the ends of a quoted value
                // are lost.
                fields.Add(current.ToString().Trim());
                current.Clear();

                if (c == ',')
                    continue;

                // A field was just added, so even an empty line yields a row holding one empty
                // string; callers skip such rows with their blank checks.
                if (fields.Count > 0)
                    yield return fields.ToArray();

                fields.Clear();
                continue;
            }

            current.Append(c);
        }

        // An unterminated quote throws only after the earlier rows have already been yielded.
        if (inQuotes)
        {
            throw new InvalidDataException($"Malformed quoted symbol metadata CSV: {filePath}");
        }

        // A last line without a trailing newline is still returned; a file that ends in a newline
        // adds nothing here.
        if (current.Length > 0 || fields.Count > 0)
        {
            fields.Add(current.ToString().Trim());
            yield return fields.ToArray();
        }
    }

    /// <summary>
    /// The parts are trimmed and joined with newlines, e.g. (" ctrader", "123", "EURUSD ") gives
    /// "ctrader\n123\nEURUSD".
    /// </summary>
    private static string GetAccountSymbolKey(string market, string accountId, string symbol)
        => string.Join('\n', market.Trim(), accountId.Trim(), symbol.Trim());

    /// <summary>
    /// Same trimmed newline join without the symbol, keying an account's whole symbol set.
    /// </summary>
    private static string GetAccountSymbolsKey(string market, string accountId)
        => string.Join('\n', market.Trim(), accountId.Trim());

    /// <summary>
    /// Recognises account metadata files named after a market and an account id.
    /// </summary>
    private static bool TryParseAccountFileName(string filePath, out string market, out string accountId)
    {
        market = string.Empty;
        accountId = string.Empty;

        var fileName = Path.GetFileNameWithoutExtension(filePath);
        // The name without extension must end with the account suffix, ignoring case.
        if (!fileName.EndsWith(RuntimeMetadataFiles.AccountFileSuffix, StringComparison.OrdinalIgnoreCase))
            return false;

        // Markets are tried in this order and the first one whose prefix matches decides; if its
        // id check then fails, the method returns false without trying the later markets.
        var markets = new[]
        {
            RuntimeMetadataFiles.FirstAccountMarket,
            "ctrader",
            RuntimeMetadataFiles.SecondAccountMarket,
            RuntimeMetadataFiles.ThirdAccountMarket,
            RithmicMarket,
            CqgMarket
        };

        for (var i = 0; i < markets.Length; i++)
        {
            var candidateMarket = markets[i];
            var prefix = candidateMarket + RuntimeMetadataFiles.AccountFileSeparator;
            if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            // The id is the text between the prefix and the suffix, e.g. with an 8-character
            // prefix, a 4-character suffix and a 15-character name the id is 3 characters long.
            var idLength = fileName.Length - prefix.Length - RuntimeMetadataFiles.AccountFileSuffix.Length;
            if (idLength <= 0)
                return false;

            var candidateId = fileName.Substring(prefix.Length, idLength).Trim();
            // After trimming, the id must be 1 to 128 characters long.
            if (candidateId.Length == 0 || candidateId.Length > 128)
                return false;

            // Only ASCII letters, digits and the characters - . : _ are allowed.
            if (candidateId.Any(IsInvalidAccountIdCharacter))
                return false;

            if (string.Equals(candidateMarket, "ctrader", StringComparison.OrdinalIgnoreCase))
            {
                // cTrader ids must be positive integers written without sign or spaces, and are
                // normalised, e.g. "00123" becomes "123".
                if (!long.TryParse(candidateId, NumberStyles.None, CultureInfo.InvariantCulture, out var numericId) || numericId <= 0L)
                    return false;

                candidateId = numericId.ToString(CultureInfo.InvariantCulture);
            }

            if (candidateId.Contains(RuntimeMetadataFiles.AccountIdForbiddenSequence, StringComparison.Ordinal))
                return false;

            market = candidateMarket;
            accountId = candidateId;
            return true;
        }

        return false;
    }

    private static bool IsInvalidAccountIdCharacter(char c)
    {
        // A whitelist of ASCII letters, digits and - . : _; every other character, including
        // whitespace, is invalid.
        var isValid = c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '.' or ':' or '_';
        return !isValid;
    }

    /// <summary>
    /// Checks that a row carries consistent contract values before it is used for trading.
    /// </summary>
    private static bool IsValidSymbolProperties(SymbolProperties properties)
    {
        // Rows without a market or symbol can never be traded.
        if (string.IsNullOrWhiteSpace(properties.Market) || string.IsNullOrWhiteSpace(properties.Symbol))
            return false;

        var quoteCurrency = properties.QuoteCurrency;
        // Crypto quote currencies may be 2 to 12 ASCII letters or digits; every other type needs
        // exactly three uppercase letters, e.g. "USD" passes while "usd" and "USDT" fail.
        var hasValidQuoteCurrency = properties.SecurityType == SecurityType.Crypto
            ? quoteCurrency is { Length: >= 2 and <= 12 } && quoteCurrency.All(char.IsAsciiLetterOrDigit)
            : quoteCurrency is { Length: 3 } && quoteCurrency.All(c => c is >= 'A' and <= 'Z');
        if (!hasValidQuoteCurrency)
            return false;

        // All sizes must be positive and max volume at least min volume; headered rows without
        // these columns default to zero and fail here.
        if (properties.ContractMultiplier <= decimal.Zero ||
            properties.MinimumPriceVariation <= decimal.Zero ||
            properties.LotSize <= decimal.Zero ||
            properties.MinVolume <= decimal.Zero ||
            properties.VolumeStepLots <= decimal.Zero ||
            properties.MaxVolume < properties.MinVolume)
        {
            return false;
        }

        // PipPosition must be 0 to 28, so the -1 default of a headered row without that column
        // fails; Digits may stay at -1.
        if (properties.PipPosition is < 0 or > 28)
            return false;

        if (properties.Digits > 28)
            return false;

        // The pip size derived by SymbolProperties must be positive before it is used as a
        // dividend below.
        if (properties.PipSize <= decimal.Zero)
            return false;

        // Crypto skips the tick alignment check.
        if (properties.SecurityType == SecurityType.Crypto)
            return true;

        // The pip size must be a whole multiple of the tick: pip 0.0001 with tick 0.00001 passes,
        // while tick 0.00003 leaves a remainder of 0.00001 and fails.
        return properties.PipSize % properties.MinimumPriceVariation == decimal.Zero;
    }

    /// <summary>
    /// Safely reads a named column from a CSV parts array.
    /// Returns <paramref name="fallback"/> when the header is missing
    /// or the value is empty.
    /// </summary>
    private static string ReadString(string[] parts, Dictionary<string, int> headers, string columnName, string fallback = "")
    {
        // A missing header, a row too short for the column's index or an empty cell after trimming
        // all give the fallback.
        if (headers.TryGetValue(columnName, out var idx) && idx < parts.Length)
        {
            var value = parts[idx].Trim();
            if (!string.IsNullOrEmpty(value))
                return value;
        }
        return fallback;
    }

    private static string? ReadOptionalString(string[] parts, Dictionary<string, int> headers, string columnName)
    {
        var value = ReadString(parts, headers, columnName, "");
        // Empty text maps to null, so absent and blank cells look the same to callers.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static decimal? ReadOptionalDecimal(string[] parts, Dictionary<string, int> headers, string columnName)
    {
        var rawValue = ReadString(parts, headers, columnName, "");
        if (string.IsNullOrEmpty(rawValue))
            return null;
        // Text that does not parse is treated like an empty cell and gives null.
        if (!decimal.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedValue))
            return null;
        return parsedValue;
    }

    private static int? ReadOptionalInt(string[] parts, Dictionary<string, int> headers, string columnName)
    {
        var rawValue = ReadString(parts, headers, columnName, "");
        if (string.IsNullOrEmpty(rawValue))
            return null;
        if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedValue))
            return null;
        return parsedValue;
    }

    private static DateOnly? ReadOptionalDate(string[] parts, Dictionary<string, int> headers, string columnName)
    {
        var rawValue = ReadString(parts, headers, columnName, "");
        if (string.IsNullOrEmpty(rawValue))
            return null;
        // Only the yyyy-MM-dd form is accepted; any other layout gives null.
        if (DateOnly.TryParseExact(
            rawValue,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsedValue))
        {
            return parsedValue;
        }

        return null;
    }

    /// <summary>
    /// Derives the TradingHoursDefinitionId from the root symbol, or from the product
    /// the symbol resolves to in the futures catalog.
    /// </summary>
    private static string? ResolveTradingHoursId(SymbolProperties props)
    {
        // A root symbol known to the catalog takes priority; otherwise the full symbol is resolved
        // against the current UTC date.
        var knownTradingHoursId = FuturesProductCatalog.GetTradingHoursId(props.RootSymbol);
        if (knownTradingHoursId is not null)
            return knownTradingHoursId;

        if (!FuturesProductCatalog.TryResolveSymbol(
                props.Symbol,
                DateOnly.FromDateTime(DateTime.UtcNow),
                out var product,
                out _))
        {
            return null;
        }

        return product.TradingHoursId;
    }

    private static decimal ReadDecimal(string[] parts, Dictionary<string, int> headers, string columnName, decimal fallback)
    {
        var rawValue = ReadString(parts, headers, columnName, "");
        if (string.IsNullOrEmpty(rawValue))
            return fallback;
        // Invariant culture with the Float style, so exponent forms parse but thousands separators
        // do not, giving the fallback.
        if (!decimal.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            return fallback;
        return parsed;
    }

    private static int ReadInt(string[] parts, Dictionary<string, int> headers, string columnName, int fallback)
    {
        // Unlike ReadDecimal, this parses with the current culture; empty or unparseable text
        // gives the fallback.
        if (!int.TryParse(ReadString(parts, headers, columnName, ""), out var parsed))
            return fallback;
        return parsed;
    }

    private void WriteMetadataFile(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // Writes the built-in default catalog content; an existing file is never replaced because
        // the caller checks for it first.
        File.WriteAllText(filePath, RuntimeMetadataFiles.DefaultCatalogContent);
    }

    private static SecurityType ParseSecurityType(string value)
    {
        // The lowercased text is compared with the metadata constants; unmatched text, an empty
        // cell included, becomes Cfd.
        var normalized = value.ToLowerInvariant();

        if (normalized == RuntimeMetadataFiles.MetadataFxSpot)
            return SecurityType.Forex;

        if (normalized == RuntimeMetadataFiles.MetadataOption)
            return SecurityType.Option;

        if (normalized == RuntimeMetadataFiles.MetadataEquit ||
            normalized == RuntimeMetadataFiles.MetadataEquitsInfrared)
        {
            return SecurityType.Equity;
        }

        if (normalized == RuntimeMetadataFiles.MetadataFut ||
            normalized == RuntimeMetadataFiles.MetadataFuture ||
            normalized == RuntimeMetadataFiles.MetadataFutures)
        {
            return SecurityType.Future;
        }

        if (normalized == RuntimeMetadataFiles.MetadataIndex1 ||
            normalized == RuntimeMetadataFiles.MetadataIndice ||
            normalized == RuntimeMetadataFiles.MetadataIndicies)
        {
            return SecurityType.Index;
        }

        if (normalized == RuntimeMetadataFiles.MetadataCommodities)
            return SecurityType.Commodity;

        if (normalized == RuntimeMetadataFiles.MetadataCryptocurrency)
            return SecurityType.Crypto;

        return SecurityType.Cfd;
    }

    private static SecurityType GetSecurityType(string symbol)
    {
        // A marker constant is removed before the checks, and the original symbol is tested for it
        // again at the end.
        var value = symbol.Replace(RuntimeMetadataFiles.MetadataCloseParen, "", StringComparison.OrdinalIgnoreCase);

        // Six characters made of two known currencies is Forex, e.g. EURUSD; EURXYZ is not.
        if (value.Length == 6 && IsForexPair(value))
            return SecurityType.Forex;

        // The prefix groups run in order commodity, crypto, index, and the first group that
        // matches wins.
        if (value.StartsWith(RuntimeMetadataFiles.MetadataXau, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataXsn, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataWti, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataBrn, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataSoy, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataDnx, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataNgn, StringComparison.OrdinalIgnoreCase))
        {
            return SecurityType.Commodity;
        }

        if (value.StartsWith(RuntimeMetadataFiles.MetadataBtc, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataEth, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataBch, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataDsh, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataLtc, StringComparison.OrdinalIgnoreCase))
            return SecurityType.Crypto;

        if (value.StartsWith(RuntimeMetadataFiles.MetadataHscei, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataHsi, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataAex, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataAord, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataEssi, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataFtse, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataUkx, StringComparison.OrdinalIgnoreCase) || value.StartsWith(RuntimeMetadataFiles.MetadataDs, StringComparison.OrdinalIgnoreCase))
        {
            return SecurityType.Index;
        }

        // A symbol that matched no group is Cfd if it ends with the marker, otherwise Equity.
        if (symbol.EndsWith(RuntimeMetadataFiles.MetadataCloseParen, StringComparison.OrdinalIgnoreCase))
            return SecurityType.Cfd;

        return SecurityType.Equity;
    }

    private static bool IsForexPair(string symbol)
    {
        if (symbol.Length != 6)
            return false;

        // The first three characters are the base currency and the last three the quote currency;
        // both must be in ForexCurrencies.
        var baseCurrency = symbol.Substring(0, 3);
        var quoteCurrency = symbol.Substring(3);
        if (!ForexCurrencies.Contains(baseCurrency))
            return false;

        return ForexCurrencies.Contains(quoteCurrency);
    }

    /// <summary>
    /// Case-insensitive set used by IsForexPair; a pair with a currency outside it falls through to
    /// the other checks in GetSecurityType.
    /// </summary>
    private static readonly HashSet<string> ForexCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "USD", "EUR", "GBP", "JPY", "CHF", "CAD", "AUD", "NZD",
        "NOK", "SEK", "DKK", "ZAR", "MXN", "PLN", "TRY", "RUB"
    };

    /// <summary>
    /// Immutable bundle of all tables from one load, published as a whole through _values; every
    /// dictionary uses case-insensitive keys.
    /// </summary>
    private sealed record SymbolPropertiesState(
        IReadOnlyDictionary<string, SymbolProperties> BaseProperties,
        IReadOnlyDictionary<string, SymbolProperties> CustomDefinitions,
        IReadOnlyDictionary<string, SymbolProperties> Properties,
        IReadOnlyDictionary<string, SymbolProperties> ExactTradingProperties,
        IReadOnlyDictionary<string, SymbolProperties> AccountProperties,
        IReadOnlyDictionary<string, IReadOnlySet<string>> AccountSymbols,
        IReadOnlySet<string> OverriddenKeys)
    {
        /// <summary>
        /// Starting value of _values until the constructor's Load replaces it; every table is
        /// empty.
        /// </summary>
        public static SymbolPropertiesState Empty { get; } = new(
            new Dictionary<string, SymbolProperties>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, SymbolProperties>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, SymbolProperties>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, SymbolProperties>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, SymbolProperties>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }
}
