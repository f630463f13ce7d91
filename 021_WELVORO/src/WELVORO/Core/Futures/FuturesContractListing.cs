using System.Globalization;

namespace WELVORO.Core.Futures;

/// <summary>
/// Projects the list of futures contracts from the product catalog.
/// Use <see cref="List"/> to enumerate listed contracts, or <see cref="TryDescribe(string, DateTime, out FuturesListingItem?, int?, FuturesRollOverrides?)"/>
/// for one symbol. Static roll rules drive expirations and roll dates.
/// </summary>
public static class FuturesContractListing
{
    /// <summary>Scheduled listing window beyond the active contract (prompt listing).</summary>
    public const int MonthsAhead = 12;

    /// <summary>
    /// Builds the ordered contract list for all catalog products. The continuous front-month line
    /// (<c>ES1!</c>) appears first for each product, followed by each listed contract through
    /// <see cref="MonthsAhead"/> prompt months beyond the current calendar month.
    /// </summary>
    public static IReadOnlyList<FuturesListingItem> List(
        DateTime utcNow,
        Func<string, int?>? daysOverride = null,
        FuturesRollOverrides? rollOverrides = null)
    {
        var items = new List<FuturesListingItem>();
        foreach (var product in FuturesProductCatalog.All)
            items.AddRange(ListProduct(product, utcNow, daysOverride?.Invoke(product.Root), rollOverrides));
        return items;
    }

    /// <summary>Builds the listing for a single product (continuous line first, then listed schedule months).</summary>
    public static IReadOnlyList<FuturesListingItem> ListProduct(
        FuturesProduct product,
        DateTime utcNow,
        int? daysOverride = null,
        FuturesRollOverrides? rollOverrides = null)
    {
        ArgumentNullException.ThrowIfNull(product);

        // SpecifyKind only relabels the value and does not convert it, so callers must pass a time
        // that is already UTC.
        var now = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
        // Listing months and expiry checks use the Chicago calendar date, which can differ from
        // the UTC date near midnight.
        var chicago = CmeGlobexSession.ToChicago(now);
        var chicagoDate = DateOnly.FromDateTime(chicago);
        var items = new List<FuturesListingItem>();
        // The continuous row is added only when an active contract resolves, so a product may list
        // just dated months.
        var active = FuturesRollRules.ResolveActive(product, now, daysOverride: daysOverride, overrides: rollOverrides);
        if (active is not null)
            items.Add(ActiveItem(product, active));

        // Window end as a yyyymm number, e.g. a Chicago date of 15 Mar 2025 gives 202603.
        var scheduleEnd = chicagoDate.AddMonths(MonthsAhead);
        var scheduleHi = scheduleEnd.Year * 100 + scheduleEnd.Month;
        // The calendar spans the same MonthsAhead + 1 months as the loop below. ToDictionary
        // throws if two entries share a symbol, ignoring case.
        var calendar = FuturesRollRules.BuildCalendar(
                product, chicagoDate.Year, chicagoDate.Month, MonthsAhead + 1, daysOverride: daysOverride, overrides: rollOverrides)
            .ToDictionary(e => e.Symbol, StringComparer.OrdinalIgnoreCase);

        // Only Year and Month are read, so a day clamped by AddMonths (31 Jan to 28 Feb) does not
        // matter.
        foreach (var monthStart in Enumerable.Range(0, MonthsAhead + 1).Select(chicagoDate.AddMonths))
        {
            var sym = monthStart.Year * 100 + monthStart.Month;
            if (sym > scheduleHi) continue;
            if (!product.IsListedMonth(monthStart.Month)) continue;

            var expiry = FuturesProductCatalog.EstimateExpirationDate(product, monthStart.Year, monthStart.Month);
            // This drops contracts whose estimated expiry is before today in Chicago. A month with
            // an unknown expiry, or one expiring today, is kept.
            if (expiry.HasValue && expiry.Value < chicagoDate) continue;

            var contractSymbol = FuturesRollRules.ContractSymbol(product.Root, monthStart.Year, monthStart.Month);
            // A contract with no calendar entry gets a null roll time.
            calendar.TryGetValue(contractSymbol, out var rollEntry);
            items.Add(new FuturesListingItem(
                contractSymbol,
                product.Root,
                ContractDescription(product, monthStart.Year, monthStart.Month),
                false,
                null,
                expiry,
                rollEntry?.RollTimeUtc,
                sym));
        }

        return items;
    }

    /// <summary>
    /// Resolve a front-month (<c>ES1!</c>) or scheduled commodity symbol to today's listing row.
    /// Returns false when the symbol cannot be resolved, or when a front-month symbol has no active contract.
    /// </summary>
    public static bool TryDescribe(
        string symbol,
        DateTime utcNow,
        out FuturesListingItem? item,
        int? daysOverride = null,
        FuturesRollOverrides? rollOverrides = null)
    {
        item = null;
        if (string.IsNullOrWhiteSpace(symbol))
            return false;

        var now = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
        var chicago = DateOnly.FromDateTime(CmeGlobexSession.ToChicago(now));
        if (!FuturesProductCatalog.TryResolveSymbol(symbol, chicago, out var catalogProduct, out var parts))
            return false;

        var product = catalogProduct!;

        // Null parts means a front-month symbol rather than a dated contract.
        if (parts is not { } contract)
        {
            var active = FuturesRollRules.ResolveActive(product, now, daysOverride: daysOverride, overrides: rollOverrides);
            if (active is null)
                return false;

            item = ActiveItem(product, active);
            return true;
        }

        var expiry = FuturesProductCatalog.EstimateExpirationDate(product, contract.Year, contract.Month);
        // The roll date is computed directly here, so a resolved contract outside the listing
        // window still gets a roll time.
        var rollDate = FuturesRollRules.GetRollTradingDate(
            product, contract.Year, contract.Month, expiry, daysOverride: daysOverride, overrides: rollOverrides);
        item = new FuturesListingItem(
            contract.ToShortSymbol(),
            product.Root,
            ContractDescription(product, contract.Year, contract.Month),
            false,
            null,
            expiry,
            rollDate is { } d ? FuturesRollRules.GetRollTimeUtc(d) : null,
            contract.ContractMonth);
        return true;
    }

    /// <summary>Human-readable contract label, e.g. <c>E-mini S&amp;P 500 Jun 2026</c>.</summary>
    public static string ContractDescription(FuturesProduct product, int year, int month) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{product.Description} {CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(month)} {year}");

    /// <summary>Human-readable continuous label, e.g. <c>E-mini S&amp;P 500 Continuous</c>.</summary>
    public static string ContinuousDescription(FuturesProduct product) =>
        $"{product.Description} Continuous";

    /// <summary>
    /// The continuous row has no expiry or contract month. Its roll time is the active contract's
    /// next roll.
    /// </summary>
    private static FuturesListingItem ActiveItem(FuturesProduct product, FuturesActiveContract active) => new(
        FuturesSymbology.ContinuousSymbol(product.Root),
        product.Root,
        ContinuousDescription(product),
        true,
        active.Active.Symbol,
        null,
        active.NextRollUtc,
        null);
}
