/*
 * Validates the margin-schedule and currency-conversion parts of a backtest configuration and
 * answers two questions about reporting-currency conversion. BuildMarginScheduleIndex cross-checks
 * schedules against accounts and tradable symbols, then returns the schedules keyed by id.
 * ValidateCurrencyConversionRoutes first checks each declared route on its own, then derives every
 * directed currency pair the accounts and symbols need and fails on the first pair with no route.
 * Its Single lookup of a symbol's schedule relies on schedule ids being unique, which
 * BuildMarginScheduleIndex enforces.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Returns schedules keyed by ordinal id, throwing on the first rule broken: unknown account,
    /// duplicate id, conflicting or dangling symbol reference, an unsupported recalculation mode
    /// for the account, or an unused schedule.
    /// </summary>
    private static Dictionary<string, MarginScheduleConfig> BuildMarginScheduleIndex(BacktestConfig config, IReadOnlyDictionary<string, ExecutionAccountConfig> accountsById)
    {
        var indexById = new Dictionary<string, MarginScheduleConfig>(StringComparer.Ordinal);
        foreach (var schedule in config.MarginSchedules)
        {
            ArgumentNullException.ThrowIfNull(schedule);
            if (!accountsById.ContainsKey(schedule.ExecutionAccountId))
            {
                throw new InvalidOperationException(
                    $"Margin schedule '{schedule.Id}' references unknown execution account '{schedule.ExecutionAccountId}'.");
            }

            // TryAdd both builds the index and detects duplicates, so a second schedule with the
            // same id fails instead of silently replacing the first.
            if (!indexById.TryAdd(schedule.Id, schedule))
            {
                throw new InvalidOperationException($"Margin schedule '{schedule.Id}' appears more than once.");
            }
        }

        // Conversion-only instruments carry no margin and are exempt from these checks.
        foreach (var symbol in config.Symbols.Where(symbol => !symbol.IsCurrencyConversionOnly))
        {
            // A fixed per-contract margin excludes a schedule, so each tradable symbol has at most
            // one margin source; zero or negative values are rejected.
            if (symbol.InitialMarginPerContract is { } initialMargin)
            {
                if (initialMargin <= 0m)
                {
                    throw new InvalidOperationException(
                        $"Symbol '{symbol.Symbol}' must declare positive {nameof(SymbolConfig.InitialMarginPerContract)}.");
                }
                if (!string.IsNullOrWhiteSpace(symbol.MarginScheduleId))
                {
                    throw new InvalidOperationException(
                        $"Symbol '{symbol.Symbol}' declares {nameof(SymbolConfig.InitialMarginPerContract)} and must not also use " +
                        $"margin schedule '{symbol.MarginScheduleId}'.");
                }
            }

            // With no schedule named there is nothing further to match, for example a symbol using
            // only a fixed per-contract margin.
            if (string.IsNullOrWhiteSpace(symbol.MarginScheduleId))
            {
                continue;
            }

            if (!indexById.TryGetValue(symbol.MarginScheduleId, out var schedule))
            {
                throw new InvalidOperationException(
                    $"Symbol '{symbol.Symbol}' references unknown margin schedule '{symbol.MarginScheduleId}'.");
            }
            // A symbol may only use a schedule owned by its own execution account, compared
            // ordinally.
            if (!string.Equals(schedule.ExecutionAccountId, symbol.ExecutionAccountId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Symbol '{symbol.Symbol}' uses margin schedule '{schedule.Id}', " +
                    $"which belongs to execution account '{schedule.ExecutionAccountId}'.");
            }
            // Exposure-driven recalculation is refused when the symbol's account leaves
            // liquidation to an external party.
            if (schedule.RecalculationMode == MarginRecalculationMode.RecalculateOnExposureChange
                && accountsById[symbol.ExecutionAccountId].MarginLiquidationPolicy
                == MarginLiquidationPolicy.ExternalLiquidationRequired)
            {
                throw new NotSupportedException(
                    $"Margin schedule '{schedule.Id}' cannot recalculate on exposure change for an execution account " +
                    $"that requires external liquidation.");
            }
        }

        // This set is built from every symbol, including conversion-only ones, so any symbol
        // naming a schedule counts as a reference.
        var symbolScheduleIds = config.Symbols
            .Select(symbol => symbol.MarginScheduleId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        // A schedule that no symbol names is an error rather than being ignored.
        foreach (var schedule in indexById.Values)
        {
            if (!symbolScheduleIds.Contains(schedule.Id))
                throw new InvalidOperationException(
                    $"Margin schedule '{schedule.Id}' is not referenced by any configured symbol.");
        }

        return indexById;
    }

    /// <summary>
    /// Throws on the first invalid route or the first required conversion that has no matching
    /// route; returns nothing on success.
    /// </summary>
    private static void ValidateCurrencyConversionRoutes(
        BacktestConfig config,
        IReadOnlyDictionary<string, ExecutionAccountConfig> accountsById)
    {
        // ToDictionary throws if two symbols share an id.
        var symbolsById = config.Symbols.ToDictionary(symbol => symbol.Id, StringComparer.Ordinal);
        // Pairs are directed: USD->EUR and EUR->USD are different entries, and both may be
        // declared.
        var pairs = new HashSet<(string FromCurrency, string ToCurrency)>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var route in config.CurrencyConversionRoutes)
        {
            if (!ids.Add(route.Id))
            {
                throw new InvalidOperationException($"Currency conversion route '{route.Id}' appears more than once.");
            }
            if (string.Equals(route.FromCurrency, route.ToCurrency, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Currency conversion route '{route.Id}' must convert between two currencies.");
            }
            if (!pairs.Add((route.FromCurrency, route.ToCurrency)))
            {
                throw new InvalidOperationException(
                    $"Currency conversion pair {route.FromCurrency}->{route.ToCurrency} appears more than once.");
            }
            // A zero or negative quote-age limit is rejected.
            if (route.MaxQuoteAge <= TimeSpan.Zero)
            {
                throw new InvalidOperationException($"Currency conversion route '{route.Id}' must declare a positive quote-age limit.");
            }
            // The route's instrument must exist, be conversion-only, and match the route in symbol
            // and in resolved source resolution; otherwise a single combined error is raised.
            if (!symbolsById.TryGetValue(route.InstrumentId, out var instrument)
                || instrument.Symbol != route.Symbol
                || !instrument.IsCurrencyConversionOnly
                || SourceBarResolution.Resolve(instrument.DataResolution, instrument.SourceResolution)
                != route.SourceResolution)
            {
                throw new InvalidOperationException(
                    $"Currency conversion route '{route.Id}' must reference a conversion-only instrument whose symbol and " +
                    $"source resolution agree with the route.");
            }
            RequireRouteAsset(route.FromCurrency, instrument.Symbol.AssetClass, $"Currency conversion route '{route.Id}' from-currency");
            RequireRouteAsset(route.ToCurrency, instrument.Symbol.AssetClass, $"Currency conversion route '{route.Id}' to-currency");
        }

        // Collects directed pairs the run will need; a pair is only satisfied by a route in
        // exactly that direction, with no chaining or inversion.
        var required = new HashSet<(string FromCurrency, string ToCurrency)>();
        foreach (var account in accountsById.Values)
        {
            // Each account not already in the reporting currency needs a route into it.
            if (!string.Equals(account.AccountCurrency, config.PortfolioReportingCurrency, StringComparison.Ordinal))
            {
                required.Add((account.AccountCurrency, config.PortfolioReportingCurrency));
            }
        }
        foreach (var symbol in config.Symbols.Where(symbol => !symbol.IsCurrencyConversionOnly))
        {
            var account = accountsById[symbol.ExecutionAccountId];
            var margin = string.IsNullOrWhiteSpace(symbol.MarginScheduleId)
                ? null
                : config.MarginSchedules.Single(schedule => string.Equals(
                    schedule.Id,
                    symbol.MarginScheduleId,
                    StringComparison.Ordinal));
            // Without a schedule, profit converts straight into the account currency.
            if (margin is null)
            {
                if (!string.Equals(symbol.ProfitCurrency, account.AccountCurrency, StringComparison.Ordinal))
                {
                    required.Add((symbol.ProfitCurrency, account.AccountCurrency));
                }
            }
            else
            {
                if (!string.Equals(symbol.ProfitCurrency, margin.NotionalCurrency, StringComparison.Ordinal))
                {
                    required.Add((symbol.ProfitCurrency, margin.NotionalCurrency));
                }
                if (!string.Equals(margin.NotionalCurrency, account.AccountCurrency, StringComparison.Ordinal))
                {
                    required.Add((margin.NotionalCurrency, account.AccountCurrency));
                }
            }
            // Commission currency only matters when the schedule has components; an empty schedule
            // needs no commission route.
            if (symbol.CommissionSchedule.Components.Count > 0
                && !string.Equals(symbol.CommissionCurrency, account.AccountCurrency, StringComparison.Ordinal))
            {
                required.Add((symbol.CommissionCurrency, account.AccountCurrency));
            }
        }

        // Reports only one missing pair; because HashSet order is unspecified, which one is named
        // is not fixed when several are missing.
        foreach (var pair in required.Where(pair => !pairs.Contains(pair)))
        {
            throw new InvalidOperationException(
                $"Backtest requires currency conversion route {pair.FromCurrency}->{pair.ToCurrency}, but config has none.");
        }
    }

    /// <summary>
    /// True when any account, or any tradable symbol's profit currency, differs from the reporting
    /// currency; margin notional and commission currencies are not considered here.
    /// </summary>
    private static bool AnyReportingConversionRequired(BacktestConfig config)
        => config.ExecutionAccounts.Any(account =>
            !string.Equals(account.AccountCurrency, config.PortfolioReportingCurrency, StringComparison.Ordinal))
        || config.Symbols
            .Where(symbol => !symbol.IsCurrencyConversionOnly)
            .Any(symbol => !string.Equals(symbol.ProfitCurrency, config.PortfolioReportingCurrency, StringComparison.Ordinal));

    /// <summary>
    /// Sums the value CashFloatReservePolicy.Resolve gives for each account's basis-point setting;
    /// with no accounts the result is zero.
    /// </summary>
    private static decimal RequiredReportingFloatHeadroom(BacktestConfig config)
        => config.ExecutionAccounts.Sum(
            account => CashFloatReservePolicy.Resolve(account.CashFloatReserveBasisPoints));
}
