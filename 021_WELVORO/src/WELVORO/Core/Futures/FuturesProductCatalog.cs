/*
 * Holds a fixed table of futures products and turns roots or contract symbols into product data,
 * contract specs and estimated expiration dates. Root lookups go through TryGet on a
 * case-insensitive dictionary built once from the table. Symbol resolution either strips a
 * continuous-symbol suffix or parses the symbol with FuturesSymbology, then looks up the root.
 * CreateContractSpec combines the resolved product, the parsed month and year, and the family
 * rules in EstimateExpirationDate, which uses CmeHolidayCalendar for business-day arithmetic.
 * ListUpcomingContracts steps forward month by month and reuses CreateContractSpec for each listed
 * month.
 */
using System.Diagnostics.CodeAnalysis;

namespace WELVORO.Core.Futures;

public static class FuturesProductCatalog
{
    public const string CmeGlobexTradingHoursId = "cme-globex";
    public const string CbotGrainsTradingHoursId = "cbot-grains";
    public const string CmeGlobexEquityTradingHoursId = "cme-globex-equity";
    public const string CmeGlobexRatesTradingHoursId = "cme-globex-rates";
    public const string CmeGlobexFxTradingHoursId = "cme-globex-fx";
    public const string CmeGlobexEnergyMetalsTradingHoursId = "cme-globex-energy-metals";
    /// <summary>
    /// MonthCodes is the four-letter month set shared by the equity, rate and currency entries;
    /// ListedMonths has twelve letters, one per month, and is used by the energy entries.
    /// </summary>
    private const string MonthCodes = "HMUZ";
    private const string ListedMonths = "FGHJKMNQUVXZ";

    /// <summary>
    /// Each entry gives root, exchange, description, point value, tick size, the letters of its
    /// listed months, a trading hours id, a family and a currency; the family and root decide which
    /// expiration rule applies.
    /// </summary>
    private static readonly FuturesProduct[] Products =
    [
        new("ES", "CME", "E-mini S&P 500", 50m, 0.25m, MonthCodes, CmeGlobexEquityTradingHoursId, FuturesProductFamily.EquityIndex, "USD"),
        new("MES", "CME", "Micro E-mini S&P 500", 5m, 0.25m, MonthCodes, CmeGlobexEquityTradingHoursId, FuturesProductFamily.EquityIndex, "USD"),
        new("NQ", "CME", "E-mini Nasdaq-100", 20m, 0.25m, MonthCodes, CmeGlobexEquityTradingHoursId, FuturesProductFamily.EquityIndex, "USD"),
        new("MNQ", "CME", "Micro E-mini Nasdaq-100", 2m, 0.25m, MonthCodes, CmeGlobexEquityTradingHoursId, FuturesProductFamily.EquityIndex, "USD"),
        new("RTY", "CME", "E-mini Russell 2000", 50m, 0.1m, MonthCodes, CmeGlobexEquityTradingHoursId, FuturesProductFamily.EquityIndex, "USD"),
        new("M2K", "CME", "Micro E-mini Russell 2000", 5m, 0.1m, MonthCodes, CmeGlobexEquityTradingHoursId, FuturesProductFamily.EquityIndex, "USD"),
        new("YM", "CBOT", "E-mini Dow", 5m, 1m, MonthCodes, CmeGlobexEquityTradingHoursId, FuturesProductFamily.EquityIndex, "USD"),
        new("MYM", "CBOT", "Micro E-mini Dow", 0.5m, 1m, MonthCodes, CmeGlobexEquityTradingHoursId, FuturesProductFamily.EquityIndex, "USD"),
        new("CL", "NYMEX", "Crude oil", 1000m, 0.01m, ListedMonths, CmeGlobexEnergyMetalsTradingHoursId, FuturesProductFamily.Energy, "USD"),
        new("MCL", "NYMEX", "Micro crude oil", 100m, 0.01m, ListedMonths, CmeGlobexEnergyMetalsTradingHoursId, FuturesProductFamily.Energy, "USD"),
        new("NG", "NYMEX", "Natural gas", 10000m, 0.001m, ListedMonths, CmeGlobexEnergyMetalsTradingHoursId, FuturesProductFamily.Energy, "USD"),
        new("GC", "COMEX", "Gold", 100m, 0.1m, "GJMQVZ", CmeGlobexEnergyMetalsTradingHoursId, FuturesProductFamily.Metals, "USD"),
        new("MGC", "COMEX", "Micro gold", 10m, 0.1m, "GJMQVZ", CmeGlobexEnergyMetalsTradingHoursId, FuturesProductFamily.Metals, "USD"),
        new("SI", "COMEX", "Silver", 5000m, 0.005m, "HKNUZ", CmeGlobexEnergyMetalsTradingHoursId, FuturesProductFamily.Metals, "USD"),
        new("HG", "COMEX", "Copper", 25000m, 0.0005m, "HKNUZ", CmeGlobexEnergyMetalsTradingHoursId, FuturesProductFamily.Metals, "USD"),
        new("ZN", "CBOT", "10-year Treasury note", 1000m, 1m / 32m, MonthCodes, CmeGlobexRatesTradingHoursId, FuturesProductFamily.InterestRate, "USD"),
        new("ZB", "CBOT", "30-year Treasury bond", 1000m, (1m / 32m) / 2m, MonthCodes, CmeGlobexRatesTradingHoursId, FuturesProductFamily.InterestRate, "USD"),
        new("ZF", "CBOT", "5-year Treasury note", 1000m, (1m / 32m) / 4m, MonthCodes, CmeGlobexRatesTradingHoursId, FuturesProductFamily.InterestRate, "USD"),
        new("ZT", "CBOT", "2-year Treasury note", 2000m, (1m / 32m) / 8m, MonthCodes, CmeGlobexRatesTradingHoursId, FuturesProductFamily.InterestRate, "USD"),
        new("ZC", "CBOT", "Corn", 50m, 0.25m, "HKNUZ", CbotGrainsTradingHoursId, FuturesProductFamily.Grains, "USD"),
        new("ZW", "CBOT", "Wheat", 50m, 0.25m, "HKNUZ", CbotGrainsTradingHoursId, FuturesProductFamily.Grains, "USD"),
        new("ZS", "CBOT", "Soybeans", 50m, 0.25m, "HKNUZ", CbotGrainsTradingHoursId, FuturesProductFamily.Grains, "USD"),
        new("6E", "CME", "Euro FX", 125000m, 0.00005m, MonthCodes, CmeGlobexFxTradingHoursId, FuturesProductFamily.Currency, "USD"),
        new("6J", "CME", "Japanese yen", 12500000m, 0.0000005m, MonthCodes, CmeGlobexFxTradingHoursId, FuturesProductFamily.Currency, "USD"),
        new("6B", "CME", "British pound", 62500m, 0.0001m, MonthCodes, CmeGlobexFxTradingHoursId, FuturesProductFamily.Currency, "USD"),
        new("6A", "CME", "Australian dollar", 100000m, 0.00005m, MonthCodes, CmeGlobexFxTradingHoursId, FuturesProductFamily.Currency, "USD"),
        new("6C", "CME", "Canadian dollar", 100000m, 0.00005m, MonthCodes, CmeGlobexFxTradingHoursId, FuturesProductFamily.Currency, "USD"),
        new("6S", "CME", "Swiss franc", 125000m, 0.00005m, MonthCodes, CmeGlobexFxTradingHoursId, FuturesProductFamily.Currency, "USD")
    ];

    /// <summary>
    /// ToDictionary throws on a repeated root, so a duplicate entry in the table fails type
    /// initialization rather than shadowing an earlier one.
    /// </summary>
    private static readonly Dictionary<string, FuturesProduct> ProductsByRoot =
        Products.ToDictionary(static product => product.Root, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Exposes the same array the dictionary was built from, so both views always list the same
    /// products.
    /// </summary>
    public static IReadOnlyList<FuturesProduct> All => Products;

    public static bool TryGet(string root, [NotNullWhen(true)] out FuturesProduct? product)
    {
        product = null;
        // Null or blank input returns false without a lookup; otherwise surrounding spaces are
        // trimmed and case is ignored, so " es " finds ES.
        return !string.IsNullOrWhiteSpace(root) && ProductsByRoot.TryGetValue(root.Trim(), out product);
    }

    public static FuturesProduct? Find(string root) => TryGet(root, out var product) ? product : null;

    public static string? GetDefaultExchange(string root) => Find(root)?.Exchange;

    public static string? GetTradingHoursId(string root) => Find(root)?.TradingHoursId;

    public static CmeProductGroup GetProductGroup(FuturesProduct product)
    {
        ArgumentNullException.ThrowIfNull(product);
        // A trading hours id that CmeTradingHoursDefinitions does not recognise falls back to the
        // Globex group instead of failing.
        return CmeTradingHoursDefinitions.TryGetGroup(product.TradingHoursId, out var group)
            ? group
            : CmeProductGroup.Globex;
    }

    /// <summary>
    /// An unresolvable symbol also yields Globex, so callers cannot tell an unknown symbol from a
    /// Globex product by this result.
    /// </summary>
    public static CmeProductGroup ResolveProductGroup(string symbol, DateOnly referenceDate)
        => TryResolveSymbol(symbol, referenceDate, out var product, out _)
            ? GetProductGroup(product)
            : CmeProductGroup.Globex;

    public static bool TryResolveSymbol(
        string symbol,
        DateOnly referenceDate,
        [NotNullWhen(true)] out FuturesProduct? product,
        out FuturesSymbolParts? parts)
    {
        product = null;
        parts = null;
        if (string.IsNullOrWhiteSpace(symbol)) return false;
        var trimmed = symbol.Trim();
        if (FuturesSymbology.IsContinuousSymbol(trimmed))
        {
            // For a continuous symbol the root is everything except the last two characters, and
            // parts stays null.
            var rootLength = trimmed.Length - 2;
            return TryGet(trimmed[..rootLength], out product);
        }

        // Parsing uses referenceDate, and the parsed root is looked up again so a well-formed
        // symbol with an unknown root still returns false.
        if (!FuturesSymbology.TryParse(trimmed, referenceDate, out parts)) return false;
        return TryGet(parts.Value.Root, out product);
    }

    public static FuturesContractSpec? CreateContractSpec(string providerId, string contractSymbol, DateOnly referenceDate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        if (!TryResolveSymbol(contractSymbol, referenceDate, out var product, out var parts)) return null;
        // Continuous symbols resolve to a product but carry no parts, so they produce no contract
        // spec.
        if (parts is null) return null;
        var resolved = parts.Value;
        // A month the product does not list (for example a February symbol for a product listing
        // only four months) returns null.
        if (!product.IsListedMonth(resolved.Month)) return null;

        return new FuturesContractSpec
        {
            ProviderId = providerId,
            Symbol = contractSymbol.Trim().ToUpperInvariant(),
            Exchange = product.Exchange,
            Root = product.Root,
            ContractMonth = resolved.ContractMonth,
            ExpirationDate = EstimateExpirationDate(product, resolved.Year, resolved.Month),
            PointValue = product.PointValue,
            TickSize = product.TickSize,
            PriceDigits = product.PriceDigits,
            Currency = product.Currency,
            Description = product.Description,
            InstrumentType = "FUT"
        };
    }

    public static IReadOnlyList<FuturesContractSpec> ListUpcomingContracts(
        string providerId,
        string root,
        DateOnly fromDate,
        int count)
    {
        // A negative count throws; a count of zero returns an empty list without searching.
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (!TryGet(root, out var product)) return [];

        var contracts = new List<FuturesContractSpec>(count);
        var year = fromDate.Year;
        var month = fromDate.Month;
        // The 36-month cap stops the scan even when fewer than count contracts qualify, so sparse
        // products may return fewer items.
        for (var searched = 0; contracts.Count < count && searched < 36;)
        {
            if (product.IsListedMonth(month))
            {
                // The symbol is built with a one-digit year so the parser resolves it against
                // fromDate; for a year of 2027 this uses 7.
                var symbol = $"{product.Root}{FuturesSymbology.MonthCode(month)}{year % 10}";
                var contract = CreateContractSpec(providerId, symbol, fromDate);
                // Contracts with no estimated expiration, or one already before fromDate, are
                // dropped.
                if (contract?.ExpirationDate is DateOnly expiration && expiration >= fromDate)
                    contracts.Add(contract with { Symbol = $"{product.Root}{FuturesSymbology.MonthCode(month)}{year % 100:00}" });
            }

            month++;
            // Rolls from month 12 to month 1 of the next year so the scan crosses year boundaries.
            if (month > 12) { month = 1; year++; }
            searched++;
        }

        return contracts;
    }

    public static DateOnly? EstimateExpirationDate(FuturesProduct product, int year, int month)
    {
        ArgumentNullException.ThrowIfNull(product);
        // Out-of-range months or years return null instead of throwing.
        if (month is < 1 or > 12 || year < 1900 || year > 9998) return null;

        // Equity: third Friday. Metals: two business days before the month's last business day.
        // Currency: one business day (6C) or two before the third Wednesday. Grains: one business
        // day before the 15th. Other families return null.
        return product.Family switch
        {
            FuturesProductFamily.EquityIndex => NthWeekday(year, month, DayOfWeek.Friday, 3),
            FuturesProductFamily.Metals => CmeHolidayCalendar.BusinessDaysBefore(
                CmeHolidayCalendar.LastBusinessDayOfMonth(year, month), 2),
            FuturesProductFamily.InterestRate => TreasuryExpirationDate(product.Root, year, month),
            FuturesProductFamily.Currency => CmeHolidayCalendar.BusinessDaysBefore(
                NthWeekday(year, month, DayOfWeek.Wednesday, 3), string.Equals(product.Root, "6C", StringComparison.OrdinalIgnoreCase) ? 1 : 2),
            FuturesProductFamily.Grains => CmeHolidayCalendar.BusinessDaysBefore(new DateOnly(year, month, 15), 1),
            FuturesProductFamily.Energy => ThirdBusinessDayBeforeMonth(product.Root, year, month),
            _ => null
        };
    }

    public static int PipPositionForTick(decimal tickSize)
    {
        var pip = 0;
        var remainder = tickSize;
        // A tick of zero or below, or above 1, never enters the loop and throws. A tick of 0.25
        // returns 2, the number of decimal places needed to show it.
        while (tickSize > 0m && tickSize <= 1m && pip <= 10)
        {
            // The tick is scaled by 10 until it has no fraction; 1/32 (0.03125) needs five steps
            // and returns 5, and 0.0000005 returns 7.
            if (remainder % 1m == 0m) return pip;
            remainder *= 10m;
            pip++;
        }

        // Reached for a non-positive tick, a tick above 1, or one needing more than 10 decimal
        // places.
        throw new ArgumentOutOfRangeException(nameof(tickSize), tickSize, "Unsupported tick size precision.");
    }

    private static DateOnly? ThirdBusinessDayBeforeMonth(string root, int year, int month)
    {
        var monthStart = new DateOnly(year, month, 1);
        // AddMonths handles January by stepping back to December of the prior year.
        var previous = monthStart.AddMonths(-1);
        var code = root.ToUpperInvariant();
        return code switch
        {
            "CL" => CmeHolidayCalendar.BusinessDaysBefore(CmeHolidayCalendar.OnOrPreviousBusinessDay(new DateOnly(previous.Year, previous.Month, 25)), 3),
            "MCL" => CmeHolidayCalendar.BusinessDaysBefore(CmeHolidayCalendar.OnOrPreviousBusinessDay(new DateOnly(previous.Year, previous.Month, 25)), 3),
            "NG" => CmeHolidayCalendar.BusinessDaysBefore(new DateOnly(year, month, 1), 3),
            _ => null
        };
    }

    private static DateOnly? TreasuryExpirationDate(string root, int year, int month)
    {
        // ZN and ZB expire seven business days before the month's last business day; ZF and ZT
        // expire on that day; other roots return null.
        var quarterEnd = CmeHolidayCalendar.LastBusinessDayOfMonth(year, month);
        return root.ToUpperInvariant() switch
        {
            "ZN" or "ZB" => CmeHolidayCalendar.BusinessDaysBefore(quarterEnd, 7),
            "ZF" or "ZT" => quarterEnd,
            _ => null
        };
    }

    private static DateOnly NthWeekday(int year, int month, DayOfWeek day, int occurrence)
    {
        var first = new DateOnly(year, month, 1);
        // The offset is the number of days to the first wanted weekday; if the first is a
        // Wednesday and Friday is wanted, the offset is (5 - 3 + 7) % 7 = 2, so the third Friday
        // falls on day 3 + 14 = 17.
        var offset = ((int)day - (int)first.DayOfWeek + 7) % 7;
        return first.AddDays(offset + 7 * (occurrence - 1));
    }
}
