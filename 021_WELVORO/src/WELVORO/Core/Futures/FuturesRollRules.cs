using System.Globalization;
using WELVORO.Core.Models;
using WELVORO.Core.Services;

namespace WELVORO.Core.Futures;

/// <summary>
/// Futures rollover rules:
/// <list type="bullet">
///   <item>
///     <description>Financially settled equity and FX contracts roll eight calendar
///     days before last trading day.</description>
///   </item>
///   <item>
///     <description>Energy contracts roll three business days before last trading day.</description>
///   </item>
///   <item>
///     <description>Other contracts roll three business days before first notice day.</description>
///   </item>
/// </list>
/// When the listings carry a contract's first notice day or last trading day, those
/// dates are used in preference to the estimates, and a days-before-expiry override
/// switches the rule to calendar-day counting.
/// </summary>
public static class FuturesRollRules
{
    /// <summary>Equity and FX settle financially: roll eight calendar days before expiry.</summary>
    public const int EquityAndFxCalendarDays = 8;

    /// <summary>Business days before the anchor date for all other contracts.</summary>
    public const int DeliveryBusinessDays = 3;

    /// <summary>Economic description of the last safe trade-start point shown to the expiring slot.</summary>
    public const string LastSafeDayRule =
        "physically delivered with a first notice day: first notice day - 1 business day; " +
        "otherwise last trading day - 1 business day; at the family's auto-roll execution time (America/Chicago)";

    /// <summary>Returns the roll rule for a product family.</summary>
    /// <param name="product">Futures product.</param>
    /// <param name="daysOverride">Override days-before-expiry; also forces calendar-day counting.</param>
    public static FuturesRollRule GetRule(FuturesProduct product, int? daysOverride = null)
    {
        ArgumentNullException.ThrowIfNull(product);

        var rule = product.Family switch
        {
            FuturesProductFamily.EquityIndex
                => new FuturesRollRule(FuturesRollAnchor.LastTradingDay, EquityAndFxCalendarDays, FuturesRollDayCount.CalendarDays),
            FuturesProductFamily.Energy
                => new FuturesRollRule(FuturesRollAnchor.LastTradingDay, DeliveryBusinessDays, FuturesRollDayCount.BusinessDays),
            FuturesProductFamily.Currency
                => new FuturesRollRule(FuturesRollAnchor.LastTradingDay, EquityAndFxCalendarDays, FuturesRollDayCount.CalendarDays),
            _ => new FuturesRollRule(FuturesRollAnchor.FirstNoticeDay, DeliveryBusinessDays, FuturesRollDayCount.BusinessDays)
        };

        // Only a positive override applies; zero, negative or null keeps the family rule. Any
        // override switches to calendar days, even for business-day families.
        return daysOverride is > 0
            ? rule with { Days = daysOverride.Value, DayCount = FuturesRollDayCount.CalendarDays }
            : rule;
    }

    /// <summary>
    /// Estimates the first notice day of a contract month: the final business day
    /// of the preceding month (first notice days generally begin with the first
    /// business day of the spot-month, which directly follows). Returns null for
    /// families without a first notice day.
    /// </summary>
    public static DateOnly? EstimateFirstNoticeDate(FuturesProduct product, int year, int month)
    {
        ArgumentNullException.ThrowIfNull(product);
        // Out-of-range input returns null rather than letting DateOnly construction or AddMonths
        // throw.
        if (year is < 1901 or > 9998 || month is < 1 or > 12)
        {
            return null;
        }

        if (product.Family is not (FuturesProductFamily.Energy or FuturesProductFamily.Metals or FuturesProductFamily.Grains))
        {
            return null;
        }

        // Example: the March contract estimates to the last business day of February.
        var previousMonth = new DateOnly(year, month, 1).AddMonths(-1);
        return CmeHolidayCalendar.LastBusinessDayOfMonth(previousMonth.Year, previousMonth.Month);
    }

    /// <summary>
    /// Returns the trading date on which a contract rolls. An exact override
    /// outranks the product's rule.
    /// </summary>
    public static DateOnly? GetRollTradingDate(
        FuturesProduct product, int year, int month,
        DateOnly? expirationDate = null, DateOnly? firstNoticeDate = null, int? daysOverride = null,
        FuturesRollOverrides overrides = null)
    {
        ArgumentNullException.ThrowIfNull(product);

        // The exact override is keyed by contract symbol and by year * 100 + month, e.g. March
        // 2025 is 202503.
        var exactOverride = overrides?.FindRollTradingDate(ContractSymbol(product.Root, year, month), year * 100 + month);
        if (exactOverride.HasValue)
        {
            return exactOverride.Value;
        }

        var rule = GetRule(product, daysOverride);
        // Families other than Equity, Energy and Currency anchor on first notice day, but only
        // Metals and Grains get an estimate, so the rest return null unless a first notice
        // date is supplied.
        var anchor = rule.Anchor == FuturesRollAnchor.FirstNoticeDay
            ? firstNoticeDate ?? EstimateFirstNoticeDate(product, year, month)
            : expirationDate ?? FuturesProductCatalog.EstimateExpirationDate(product, year, month);
        if (anchor is null)
        {
            return null;
        }

        // Business-day counting always steps back at least one business day. Calendar counting
        // subtracts the days and then falls back to a business day, e.g. an expiry on Friday the
        // 20th with 8 days gives Thursday the 12th.
        return rule.DayCount == FuturesRollDayCount.BusinessDays
            ? CmeHolidayCalendar.BusinessDaysBefore(anchor.Value, Math.Max(1, rule.Days))
            : CmeHolidayCalendar.OnOrPreviousBusinessDay(anchor.Value.AddDays(-rule.Days));
    }

    /// <summary>First instant (UTC) of the session that may roll into a contract.</summary>
    public static DateTime GetRollTimeUtc(DateOnly rollTradingDate) =>
        CmeGlobexSession.GetSessionStartUtc(rollTradingDate);

    /// <summary>
    /// Returns the last safe day from actual contract dates: one business day before
    /// first notice day, or one business day before last trading day when no notice
    /// day exists.
    /// </summary>
    public static DateOnly? GetLastSafeDay(DateOnly? lastTradingDay, DateOnly? firstNoticeDay)
    {
        DateOnly? updatedLastSafeDay = null;
        // A first notice day takes precedence over the last trading day; with neither, the result
        // is null.
        if (firstNoticeDay.HasValue)
        {
            updatedLastSafeDay = CmeHolidayCalendar.BusinessDaysBefore(firstNoticeDay.Value, 1);
        }
        else
        {
            if (lastTradingDay.HasValue)
            {
                updatedLastSafeDay = CmeHolidayCalendar.BusinessDaysBefore(lastTradingDay.Value, 1);
            }
        }
        return updatedLastSafeDay;
    }

    /// <summary>Actual-date overload; estimated dates are used only when an actual date is unavailable.</summary>
    public static DateOnly? GetLastSafeDay(
        FuturesProduct product,
        int year,
        int month,
        DateOnly? expirationDate = null,
        DateOnly? firstNoticeDate = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        // Families without a notice-day estimate pass null here, so they fall back to the last
        // trading day.
        return GetLastSafeDay(
            expirationDate ?? FuturesProductCatalog.EstimateExpirationDate(product, year, month),
            firstNoticeDate ?? EstimateFirstNoticeDate(product, year, month));
    }

    /// <summary>Instant (UTC) of a Chicago-local time on a trading date.</summary>
    public static DateTime GetSessionTimeUtc(DateOnly tradingDate, TimeOnly chicagoTime)
    {
        // A time at or after the session open belongs to the session that began the previous
        // Chicago calendar day, so it is placed on the day before the trading date.
        var chicagoDate = chicagoTime.ToTimeSpan() >= CmeGlobexSession.SessionOpenLocal
            ? tradingDate.AddDays(-1)
            : tradingDate;
        var unspecified = chicagoDate.ToDateTime(chicagoTime, DateTimeKind.Unspecified);
        // A local time inside the spring-forward gap does not exist and ConvertTimeToUtc would
        // throw on it, so it is moved one hour later.
        if (CmeGlobexSession.ChicagoTimeZone.IsInvalidTime(unspecified))
        {
            unspecified = unspecified.AddHours(1);
        }

        return TimeZoneInfo.ConvertTimeToUtc(unspecified, CmeGlobexSession.ChicagoTimeZone);
    }

    /// <summary>
    /// Builds a candidate-contract calendar from <paramref name="fromYear"/>/<paramref name="fromMonth"/> forward.
    /// Month cadence follows the product; roll times prefer listing dates
    /// carried by <paramref name="metadata"/>.
    /// </summary>
    public static IReadOnlyList<FuturesRollCalendarEntry> BuildCalendar(
        FuturesProduct product,
        int fromYear,
        int fromMonth,
        int count,
        Func<string, FuturesContractDates> metadata = null,
        int? daysOverride = null,
        FuturesRollOverrides overrides = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        return BuildCalendarThroughMonth(product, fromYear, fromMonth, count, null, metadata, daysOverride, overrides);
    }

    private static List<FuturesRollCalendarEntry> BuildCalendarThroughMonth(
        FuturesProduct product,
        int fromYear,
        int fromMonth,
        int count,
        DateTime? through,
        Func<string, FuturesContractDates> metadata,
        int? daysOverride,
        FuturesRollOverrides overrides)
    {
        // Capacity is capped because ContractsActiveBetween passes int.MaxValue as count.
        var entries = new List<FuturesRollCalendarEntry>(Math.Min(count, 64));
        var year = fromYear;
        // An out-of-range start month is clamped to 1 or 12 instead of throwing.
        var month = Math.Clamp(fromMonth, 1, 12);
        // Bounds the month scan so a product with few listed months cannot loop forever; count *
        // 12 is compared as a long to avoid overflow when count is int.MaxValue. Example: count 16
        // gives 192 months.
        var maxIterations = through.HasValue
            ? Math.Max(120, (through.Value.Year - fromYear + 2) * 12)
            : Math.Max(120, count * 12L > int.MaxValue ? int.MaxValue : count * 12);

        for (var guard = 0; guard < maxIterations; guard++)
        {
            // In through mode the loop stops only once the last entry rolls after the bound, so
            // the calendar always includes the contract still active at that instant.
            if (through.HasValue
                    ? entries.Count > 0 && entries[^1].RollTimeUtc > through.Value
                    : entries.Count >= count)
            {
                break;
            }

            if (product.IsListedMonth(month))
            {
                var symbol = ContractSymbol(product.Root, year, month);
                var meta = metadata?.Invoke(symbol);
                var expiry = meta?.ExpirationDate
                             ?? FuturesProductCatalog.EstimateExpirationDate(product, year, month);
                var notice = meta?.FirstNoticeDate
                             ?? EstimateFirstNoticeDate(product, year, month);
                // Overrides are deliberately not passed here, so ruleDay is always the plain rule
                // date and the override is applied separately below after its ordering check.
                var ruleDay = GetRollTradingDate(product, year, month, expiry, notice, daysOverride);
                var overrideDay = overrides?.FindRollTradingDate(symbol, year * 100 + month);

                // An override that does not move past the previous contract's roll is ignored.
                if (overrideDay.HasValue && entries.Count > 0 && overrideDay.Value <= entries[^1].RollTradingDate)
                {
                    overrideDay = null;
                }

                var rollTradingDate = overrideDay ?? ruleDay;

                // Months whose anchor cannot be derived are skipped rather than added, so entries
                // are not guaranteed to be consecutive listed months.
                if (rollTradingDate is not null)
                {
                    entries.Add(new FuturesRollCalendarEntry(
                        symbol,
                        year * 100 + month,
                        expiry,
                        notice,
                        rollTradingDate.Value,
                        GetRollTimeUtc(rollTradingDate.Value))
                    {
                        RollDateOverridden = overrideDay.HasValue,
                        RuleRollTradingDate = ruleDay
                    });
                }
            }

            month++;
            if (month <= 12)
            {
                continue;
            }

            month = 1;
            year++;
        }

        return entries;
    }

    /// <summary>
    /// Resolves the active contract for a product at <paramref name="utcNow"/>:
    /// the first contract whose roll instant has not yet passed, with the made-active
    /// instant of the one before it. Returns null when all rolls have passed or no
    /// contract can be derived.
    /// </summary>
    public static FuturesActiveContract ResolveActive(
        FuturesProduct product,
        DateTime utcNow,
        Func<string, FuturesContractDates> metadata = null,
        int? daysOverride = null,
        FuturesRollOverrides overrides = null)
    {
        ArgumentNullException.ThrowIfNull(product);

        // The value is relabelled as UTC whatever its Kind; no conversion takes place.
        var now = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
        var chicagoNow = DateOnly.FromDateTime(CmeGlobexSession.ToChicago(now));
        // Starting three months back includes the contract that rolled most recently, which gives
        // ActiveFromUtc for the active one.
        var from = chicagoNow.AddMonths(-3);
        var calendar = BuildCalendar(product, from.Year, from.Month, 16, metadata, daysOverride, overrides);

        for (var index = 0; index < calendar.Count; index++)
        {
            // A contract stops being active at its own roll instant, so a roll exactly at now
            // already belongs to the next one.
            if (calendar[index].RollTimeUtc <= now)
            {
                continue;
            }

            // ActiveFromUtc stays null when the active contract is the first calendar entry.
            return new FuturesActiveContract(
                product.Root,
                calendar[index],
                index + 1 < calendar.Count ? calendar[index + 1] : null,
                GetRule(product, daysOverride))
            {
                ActiveFromUtc = index > 0 ? calendar[index - 1].RollTimeUtc : null
            };
        }

        return null;
    }

    /// <summary>
    /// Enumerates contract-active intervals intersecting the interval
    /// <paramref name="fromUtc"/> to <paramref name="toUtc"/>, each running from the
    /// previous contract's roll to the contract's own roll.
    /// </summary>
    public static IReadOnlyList<(FuturesRollCalendarEntry Entry, DateTime? ActiveFromUtc, DateTime ActiveUntilUtc)>
        ContractsActiveBetween(
            FuturesProduct product,
            DateTime fromUtc,
            DateTime toUtc,
            Func<string, FuturesContractDates> metadata = null,
            int? daysOverride = null,
            FuturesRollOverrides overrides = null)
    {
        ArgumentNullException.ThrowIfNull(product);

        var start = DateOnly.FromDateTime(CmeGlobexSession.ToChicago(DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc)));
        var searchFrom = start.AddMonths(-3);
        var calendar = BuildCalendarThroughMonth(
            product,
            searchFrom.Year,
            searchFrom.Month,
            int.MaxValue,
            DateTime.SpecifyKind(toUtc, DateTimeKind.Utc),
            metadata,
            daysOverride,
            overrides);
        var owned = new List<(FuturesRollCalendarEntry Entry, DateTime? ActiveFromUtc, DateTime ActiveUntilUtc)>();

        for (var index = 0; index < calendar.Count; index++)
        {
            var entry = calendar[index];
            var activeUntil = entry.RollTimeUtc;
            DateTime? previousRoll = index > 0 ? calendar[index - 1].RollTimeUtc : null;
            // Intervals end at the roll instant, so a contract rolling exactly at fromUtc is not
            // included.
            if (activeUntil <= fromUtc)
            {
                continue;
            }

            // A null previous roll compares as not greater, so the first calendar entry never
            // stops the scan.
            if (previousRoll > toUtc)
            {
                break;
            }

            owned.Add((entry, previousRoll, activeUntil));
        }

        return owned;
    }

    /// <summary>
    /// Reads a <c>RollDaysBeforeExpiry</c> override for the given product root
    /// from the provider's instrument overrides and custom instruments.
    /// </summary>
    /// <remarks>
    /// Builds a fresh lookup per call through <see cref="CreateDaysOverrideLookup"/>.
    /// </remarks>
    public static int? ReadDaysOverride(string dataFolder, string providerId, string root)
    {
        // Reads the overlay files on every call; reuse CreateDaysOverrideLookup when resolving
        // many roots.
        return CreateDaysOverrideLookup(dataFolder, providerId).Invoke(root);
    }

    /// <summary>
    /// Builds a single <c>RollDaysBeforeExpiry</c> lookup over the provider's instrument
    /// overrides and custom instruments. Overlay files are read once at
    /// construction; the lookup itself is a pure in-memory filter, so callers that
    /// resolve many families can build it once and reuse it.
    /// </summary>
    public static Func<string, int?> CreateDaysOverrideLookup(string dataFolder, string providerId)
    {
        if (string.IsNullOrWhiteSpace(dataFolder))
        {
            return static _ => null;
        }

        if (string.IsNullOrWhiteSpace(providerId))
        {
            return static _ => null;
        }

        List<SymbolPropertiesOverride> overlays;
        try
        {
            var store = new InstrumentOverrideStore(dataFolder);
            // Only positive values for the trimmed provider id are kept, matched
            // case-insensitively; instrument overrides come before custom instruments.
            overlays = store.LoadOverrides()
                .Concat(store.LoadCustomInstruments())
                .Where(overlay => overlay.RollDaysBeforeExpiry is > 0
                                  && string.Equals(overlay.Market, providerId.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return static _ => null;
        }

        if (overlays.Count == 0)
        {
            return static _ => null;
        }

        return root =>
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            // The continuous symbol is tried first, so an entry under it wins over one under the
            // bare root.
            var candidates = new[]
            {
                FuturesSymbology.ContinuousSymbol(root),
                root.Trim().ToUpperInvariant()
            };
            for (var i = 0; i < candidates.Length; i++)
            {
                var candidate = candidates[i];
                var match = overlays.FirstOrDefault(item =>
                    string.Equals(item.Symbol, candidate, StringComparison.OrdinalIgnoreCase));
                if (match is not null)
                {
                    return match.RollDaysBeforeExpiry;
                }
            }

            return null;
        };
    }

    /// <summary>Formats the tradable symbol for a root and contract month.</summary>
    public static string ContractSymbol(string root, int year, int month) =>
        string.Create(CultureInfo.InvariantCulture, $"{root.Trim().ToUpperInvariant()}{FuturesSymbology.MonthCode(month)}{year % 10}");
}
