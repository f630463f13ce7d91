/*
 * Checks requested roll-date changes for a futures contract against an account's roll calendar.
 * ParseContract turns a full symbol into the product, the concrete contract symbol and a yyyymm
 * contract month. The two validators rebuild the calendar from 13 months before that month, using
 * the account's contract resolver, per-root days override and saved overrides. Every rejection is
 * a FuturesRollTableException with status 400, and every "now" comes from the injected _nowUtc
 * clock.
 */
using System.Globalization;
using WELVORO.Core.Futures;
using WELVORO.Core.Services;

namespace WELVORO.Api.Services;

public sealed partial class FuturesRollTableService
{
    private readonly string _appDataPath;
    private readonly SymbolPropertiesDatabase _db;
    /// <summary>
    /// Injected clock, read for the roll-time checks and for the Chicago date used in symbol
    /// parsing.
    /// </summary>
    private readonly Func<DateTime> _nowUtc;

    private void EnsureRollChangeAllowed(string account, FuturesProduct product, string concrete, int contractMonth, DateOnly? newRollTradingDate)
    {
        // contractMonth is yyyymm; for example 202503 gives year 2025, month 3, and a calendar
        // start of 2024-02-01.
        int year = contractMonth / 100;
        int month = contractMonth % 100;
        var targetDate = new DateOnly(year, month, 1);
        DateOnly start = targetDate.AddMonths(-13);
        var current = FuturesRollRules.BuildCalendar(
                product,
                start.Year,
                start.Month,
                16,
                ResolveContracts(account),
                FuturesRollRules.ReadDaysOverride(_appDataPath, account, product.Root),
                FuturesRollOverrides.Load(_appDataPath, account))
            .FirstOrDefault(e => e.ContractMonth == contractMonth);
        // A contract absent from the rebuilt calendar is not checked here.
        if (current is null)
        {
            return;
        }

        // A null new date means going back to the rule date; when that equals the current roll,
        // nothing changes, so the request passes even after the roll.
        DateOnly? effectiveRollTradingDate = newRollTradingDate ?? current.RuleRollTradingDate;
        if (effectiveRollTradingDate == current.RollTradingDate)
        {
            return;
        }

        DateTime utcNow = _nowUtc();
        // Once the current roll time is reached, any actual change is refused.
        if (current.RollTimeUtc <= utcNow)
        {
            throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest,
                string.Create(CultureInfo.InvariantCulture, $"{concrete} already rolled on {current.RollTradingDate:yyyy-MM-dd} at {current.RollTimeUtc:O}; its roll can no longer be changed."));
        }

        // With neither a requested nor a rule date, there is no new roll time to check.
        if (effectiveRollTradingDate is null)
        {
            return;
        }

        DateOnly rollTradingDate = effectiveRollTradingDate.Value;
        DateTime rollTimeUtc = FuturesRollRules.GetRollTimeUtc(rollTradingDate);
        if (rollTimeUtc <= utcNow)
        {
            throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest,
                string.Create(CultureInfo.InvariantCulture, $"{concrete} roll {rollTradingDate:yyyy-MM-dd} at {rollTimeUtc:O} is already in the past."));
        }
    }

    private void ValidateRollOverride(string account, FuturesProduct product, string concrete, int contractMonth, DateOnly expectedRollTradingDate)
    {
        if (!CmeHolidayCalendar.IsBusinessDay(expectedRollTradingDate))
        {
            throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest, $"Roll date {expectedRollTradingDate:yyyy-MM-dd} is not a business day.");
        }

        Func<string, FuturesContractDates?> resolver = ResolveContracts(account);
        int year = contractMonth / 100;
        int month = contractMonth % 100;
        var targetDate = new DateOnly(year, month, 1);
        int? daysOverride = FuturesRollRules.ReadDaysOverride(_appDataPath, account, product.Root);
        DateOnly start = targetDate.AddMonths(-13);

        IReadOnlyList<FuturesRollCalendarEntry> calendar = FuturesRollRules.BuildCalendar(
            product,
            start.Year,
            start.Month,
            16,
            resolver,
            daysOverride,
            FuturesRollOverrides.Load(_appDataPath, account));
        // FindIndex yields -1 when absent, and index 0 has no predecessor, so the ordering check
        // runs only from the second entry on.
        int index = calendar.ToList().FindIndex(e => e.ContractMonth == contractMonth);
        if (index > 0 && expectedRollTradingDate <= calendar[index - 1].RollTradingDate)
        {
            throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest,
                $"Roll date {expectedRollTradingDate:yyyy-MM-dd} must be after predecessor {calendar[index - 1].Symbol} roll {calendar[index - 1].RollTradingDate:yyyy-MM-dd}.");
        }

        DateOnly? official = resolver(concrete)?.ExpirationDate;
        // The resolver's official expiration is preferred over the catalog estimate. When neither
        // exists, the expiration check is skipped.
        DateOnly? expirationDate = official ?? FuturesProductCatalog.EstimateExpirationDate(product, year, month);
        if (expirationDate.HasValue)
        {
            DateOnly expiration = expirationDate.Value;
            if (expectedRollTradingDate > expiration)
            {
                throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest,
                    $"Roll date {expectedRollTradingDate:yyyy-MM-dd} for {concrete} is after its expiration {expiration:yyyy-MM-dd}.");
            }
        }

        // The lower bound is the same month start the calendar was built from.
        if (expectedRollTradingDate < start)
        {
            throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest,
                $"Roll date {expectedRollTradingDate:yyyy-MM-dd} is too early for {concrete}.");
        }
    }

    private (FuturesProduct Product, string Concrete, int ContractMonth) ParseContract(string fullSymbol)
    {
        FuturesSymbolParts? parts;
        if (!string.IsNullOrWhiteSpace(fullSymbol))
        {
            // Symbol parsing is anchored to today's date in Chicago, not UTC.
            DateOnly today = DateOnly.FromDateTime(CmeGlobexSession.ToChicago(_nowUtc()));
            if (!FuturesSymbology.TryParse(fullSymbol, today, out parts))
            {
                throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest, $"Unknown futures symbol '{fullSymbol}'.");
            }
        }
        else
        {
            throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest, "Either full or symbol+year+month is required.");
        }

        FuturesProduct product = RequireProduct(parts.Value.Root);
        if (!product.IsListedMonth(parts.Value.Month))
        {
            throw new FuturesRollTableException(400, FuturesRollErrorCodes.InvalidRequest, $"{product.Root} does not list {FuturesSymbology.MonthCode(parts.Value.Month)}.");
        }

        // The concrete symbol is rebuilt from root, year and month rather than reusing the input
        // text.
        return (product, FuturesRollRules.ContractSymbol(product.Root, parts.Value.Year, parts.Value.Month), parts.Value.ContractMonth);
    }
}
