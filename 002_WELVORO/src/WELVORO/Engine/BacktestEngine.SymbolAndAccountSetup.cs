/*
 * Turns backtest configuration into per-symbol engine setup and a checked map of execution
 * accounts. ConfigureSymbol takes one SymbolConfig and passes its account, fill, pricing,
 * quantity, cost, currency and margin settings to wj. It also stores schedule, session,
 * resolution, source timeframe and futures-roll data in dictionaries keyed by Symbol.
 * BuildExecutionAccounts checks the whole config and throws on the first problem it finds. It
 * checks account uniqueness, that each symbol references a known account, that each symbol's
 * parsed engine identity matches its instrument and account, and that instrument ids and symbols
 * are not repeated. It then returns the accounts keyed by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Applies one symbol's settings; writes into the keyed dictionaries replace any earlier entry
    /// for the same Symbol. marginSchedules must hold every MarginScheduleId a symbol names,
    /// because the id is looked up with the indexer rather than TryGetValue.
    /// </summary>
    private void ConfigureSymbol(
        BacktestConfig config,
        SymbolConfig symbolConfig,
        IReadOnlyDictionary<string, MarginScheduleConfig> marginSchedules)
    {
        Symbol symbol = symbolConfig.Symbol;

        wj.SetExecutionAccount(symbol, symbolConfig.ExecutionAccountId);
        wj.SetFillStyle(symbol, symbolConfig.FillStyle);

        // A null, empty or whitespace path skips loading, so no schedule entry is stored for the
        // symbol.
        if (!string.IsNullOrWhiteSpace(symbolConfig.MarketSchedulePath))
        {
            xl[symbol] = MarketSchedule.Load(symbolConfig.MarketSchedulePath);
            wg?.LogInformation(StringTable.HM(), symbol, symbolConfig.MarketSchedulePath);
        }

        // The session is both recorded locally and passed on, and only when one is configured.
        if (symbolConfig.ExecutionSession != null)
        {
            xm[symbol] = symbolConfig.ExecutionSession;
            wj.SetExecutionSession(symbol, symbolConfig.ExecutionSession);
        }

        wj.SetContractSize(symbol, symbolConfig.ContractSize);
        wj.SetLeverage(symbol, symbolConfig.Leverage);

        wj.SetPipSize(symbol, symbolConfig.PipSize);
        wj.SetTickSize(symbol, symbolConfig.MinimumPriceVariation);
        // With no configured increment rules, a single rule built from zero and
        // MinimumPriceVariation is used, so the tick size also defines the increment; for example,
        // 0.25 yields the one rule (0, 0.25).
        IReadOnlyList<PriceIncrementRule> priceIncrementRules = symbolConfig.PriceIncrementRules.Count != 0
            ? symbolConfig.PriceIncrementRules
            : [new PriceIncrementRule(decimal.Zero, symbolConfig.MinimumPriceVariation)];
        wj.SetPriceIncrementRules(symbol, priceIncrementRules);
        wj.SetQuantityRules(
            symbol,
            symbolConfig.UnitsPerLot,
            symbolConfig.QuantityUnit,
            symbolConfig.QuantityStep,
            symbolConfig.MinimumQuantity,
            symbolConfig.MaximumQuantity,
            symbolConfig.EnforceQuantityStep);
        wj.SetRoundPricesToTick(symbol, symbolConfig.RoundPricesToTick);

        wj.SetExecutionEconomics(
            symbol,
            symbolConfig.CommissionSchedule,
            symbolConfig.SlippageBps,
            symbolConfig.Spread,
            symbolConfig.SpreadModel);
        wj.SetCurrencyEconomics(
            symbol,
            symbolConfig.ProfitCurrency,
            symbolConfig.CommissionCurrency,
            symbolConfig.IsCurrencyConversionOnly);

        // A blank schedule id means no margin schedule call is made for this symbol.
        if (!string.IsNullOrWhiteSpace(symbolConfig.MarginScheduleId))
        {
            wj.SetMarginSchedule(symbol, marginSchedules[symbolConfig.MarginScheduleId]);
        }

        decimal? initialMarginPerContract = symbolConfig.InitialMarginPerContract;
        // The per-contract initial margin is only set when configured; a null value skips the call
        // entirely.
        if (initialMarginPerContract.HasValue)
        {
            wj.SetInitialMarginPerContract(symbol, initialMarginPerContract.GetValueOrDefault());
        }

        wq[symbol] = symbolConfig.DataResolution;

        // Recorded coarse bars are rejected before the source timeframe is resolved when the
        // source resolution does not accept them, so an inconsistent symbol fails setup instead of
        // being half-registered further on.
        if (symbolConfig.UseRecordedCoarseBars
            && !SourceBarResolution.AcceptsRecordedCoarseBars(symbolConfig.SourceResolution))
        {
            throw new InvalidOperationException($"{StringTable.Hm()}{symbol}{StringTable.HN()}");
        }

        wr[symbol] = ResolveSourceTimeframe(symbolConfig);

        IReadOnlyList<FuturesRollEvent> rolls = symbolConfig.FuturesRolls;
        // Rolls are stored in ascending RollDate order whatever order the config lists them in;
        // since OrderBy is stable, rolls on the same date keep their configured order. A null or
        // empty list stores no roll state.
        if (rolls != null && rolls.Count > 0)
        {
            wv[symbol] = new FuturesRollState
            {
                Rolls = rolls.OrderBy(roll => roll.RollDate).ToList(),
                Mode = symbolConfig.FuturesRollAdjustment,
            };
        }

        // Trading-hours enforcement is set per symbol only when both delegates are supplied; if
        // either is null the call is skipped.
        if (config.TradingHoursOpenFunction != null && config.ShouldEnforceTradingHours != null)
        {
            wj.SetEnforceTradingHours(symbol, config.ShouldEnforceTradingHours(symbol));
        }
    }

    /// <summary>
    /// Checks the configuration and returns accounts keyed by Id with ordinal comparison. With
    /// allowUnusedAccounts false, every account must be referenced by at least one symbol.
    /// </summary>
    private static Dictionary<string, ExecutionAccountConfig> BuildExecutionAccounts(
        BacktestConfig config,
        bool allowUnusedAccounts = false)
    {
        if (config.ExecutionAccounts.Count == 0)
        {
            throw new InvalidOperationException(StringTable.Hn());
        }

        if (config.Symbols.Count == 0)
        {
            throw new InvalidOperationException(StringTable.HO());
        }

        // The reporting currency is validated as Crypto if any account is Crypto, otherwise as
        // Forex; one crypto account among several forex accounts is enough to choose Crypto.
        ValidateCurrency(
            config.PortfolioReportingCurrency,
            config.ExecutionAccounts.Any(account => account.AssetClass == AssetClass.Crypto)
                ? AssetClass.Crypto
                : AssetClass.Forex,
            StringTable.Ho());

        // Ordinal comparison makes ids that differ only by case distinct accounts.
        var accounts = new Dictionary<string, ExecutionAccountConfig>(StringComparer.Ordinal);
        // Broker id and broker account id together must be unique; tuple equality compares the
        // strings ordinally.
        var brokerAccounts = new HashSet<(string, string)>();
        foreach (ExecutionAccountConfig account in config.ExecutionAccounts)
        {
            // A null entry throws before Validate is called on it.
            ArgumentNullException.ThrowIfNull(account, StringTable.HP());
            account.Validate();

            // TryAdd returns false for a repeated Id, which is reported as a duplicate.
            if (!accounts.TryAdd(account.Id, account))
            {
                throw new InvalidOperationException(StringTable.Hp() + account.Id + StringTable.HQ());
            }

            if (!brokerAccounts.Add((account.BrokerId, account.BrokerAccountId)))
            {
                throw new InvalidOperationException(
                    $"{StringTable.Hq()}{account.BrokerId}{StringTable.Dc()}{account.BrokerAccountId}{StringTable.HQ()}");
            }
        }

        var seenSymbols = new HashSet<Symbol>();
        var seenInstrumentIds = new HashSet<string>(StringComparer.Ordinal);
        var usedAccountIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (SymbolConfig symbolConfig in config.Symbols)
        {
            ValidateCurrency(
                symbolConfig.ProfitCurrency,
                symbolConfig.Symbol.AssetClass,
                $"{StringTable.Hm()}{symbolConfig.Symbol}{StringTable.HR()}");
            ValidateCurrency(
                symbolConfig.CommissionCurrency,
                symbolConfig.Symbol.AssetClass,
                $"{StringTable.Hm()}{symbolConfig.Symbol}{StringTable.Hr()}");
            ValidateIdentifier(
                symbolConfig.InstrumentId,
                $"{StringTable.Hm()}{symbolConfig.Symbol}{StringTable.HS()}");
            ValidateIdentifier(
                symbolConfig.ExecutionAccountId,
                $"{StringTable.Hm()}{symbolConfig.Symbol}{StringTable.Hs()}");

            // The symbol's account id must name one of the accounts registered above.
            if (!accounts.TryGetValue(symbolConfig.ExecutionAccountId, out ExecutionAccountConfig account))
            {
                throw new InvalidOperationException(
                    $"{StringTable.Hm()}{symbolConfig.Symbol}{StringTable.HT()}{StringTable.aF()}{symbolConfig.ExecutionAccountId}{StringTable.aD()}");
            }

            // Recorded only after the lookup succeeds, for the unused-account check below.
            usedAccountIds.Add(symbolConfig.ExecutionAccountId);

            EngineInstrumentIdentity? engineIdentity = symbolConfig.Symbol.EngineIdentity;
            if (!engineIdentity.HasValue)
            {
                throw new InvalidOperationException($"{StringTable.Hm()}{symbolConfig.Symbol}{StringTable.Ht()}");
            }

            EngineInstrumentExecutionScope scope;
            try
            {
                // A FormatException from parsing is rethrown as InvalidOperationException with the
                // original as inner exception.
                scope = symbolConfig.Symbol.EngineIdentity.Value.ParseExecutionScope();
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException($"{StringTable.Hm()}{symbolConfig.Symbol}{StringTable.HU()}", ex);
            }

            // All four scope fields must match exactly (ordinal); the broker values are compared
            // against the referenced account, not the symbol config.
            if (!string.Equals(scope.InstrumentId, symbolConfig.InstrumentId, StringComparison.Ordinal)
                || !string.Equals(scope.ExecutionAccountId, symbolConfig.ExecutionAccountId, StringComparison.Ordinal)
                || !string.Equals(scope.ExecutionBrokerId, account.BrokerId, StringComparison.Ordinal)
                || !string.Equals(scope.ExecutionBrokerAccountId, account.BrokerAccountId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"{StringTable.Hm()}{symbolConfig.Symbol}{StringTable.Hu()}{StringTable.aF()}{symbolConfig.InstrumentId}{StringTable.HV()}{account.Id}{StringTable.aD()}");
            }

            // Instrument ids must be unique across all symbols, checked only after the scope
            // matches.
            if (!seenInstrumentIds.Add(symbolConfig.InstrumentId))
            {
                throw new InvalidOperationException(StringTable.HX() + symbolConfig.InstrumentId + StringTable.Hx());
            }

            // A repeated Symbol throws NotSupportedException rather than
            // InvalidOperationException.
            if (!seenSymbols.Add(symbolConfig.Symbol))
            {
                throw new NotSupportedException($"{StringTable.Hv()}{symbolConfig.Symbol}{StringTable.HW()}" + StringTable.Hw());
            }
        }

        // Runs after every symbol is processed, so usedAccountIds is complete.
        foreach (string accountId in accounts.Keys)
        {
            if (!allowUnusedAccounts && !usedAccountIds.Contains(accountId))
            {
                throw new InvalidOperationException(StringTable.aB() + accountId + StringTable.HY());
            }
        }

        // Groups symbol configs by Symbol and rejects futures rolls on any Symbol that appears
        // more than once.
        foreach (IGrouping<Symbol, SymbolConfig> group in config.Symbols.GroupBy(symbolConfig => symbolConfig.Symbol))
        {
            if (group.Count() > 1 && group.Any(symbolConfig => symbolConfig.FuturesRolls is { Count: > 0 }))
            {
                throw new NotSupportedException($"{StringTable.Hy()}{group.Key}{StringTable.HZ()}" + StringTable.Hz());
            }
        }

        // Runs with the full account map; accounts is returned only if this call does not throw.
        ValidateExecutionAccountAssignments(config, accounts);
        return accounts;
    }
}
