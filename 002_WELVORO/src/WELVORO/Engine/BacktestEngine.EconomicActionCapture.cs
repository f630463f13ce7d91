/*
 * Loads historical splits and cash dividends for the backtest's stock symbols, checks each one,
 * and records them as dated events in the engine's shared corporate-action timeline. Symbols are
 * handled in ordinal name order. For each one, the policy, execution account, price basis and
 * source fingerprint are checked before any action is read. Splits are passed to the native
 * engine, while each dividend adds an entitlement event on its ex date and, if paid by the end
 * date, a payment event. The timeline is finally sorted by effective time, then by each event's
 * symbol order.
 */
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using WELVORO.Optimization;
using System.Runtime.CompilerServices;

using MIDASNative = WELVORO.Engine.Native.NativeEngine;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private async Task CaptureAuthoritativeEconomicActionsAsync(
        IReadOnlySet<Symbol>? symbolFilter,
        BacktestConfiguration configuration,
        IDataLoader? dataLoaderOverride,
        CancellationToken ct,
        DateTime? dailyWindowStartUtc)
    {
        // Only stock symbols are kept, and a null filter keeps all of them; ordinal sorting by
        // name fixes the order in which actions are loaded and appended.
        var symbolConfigs =
            configuration.Symbols
                .Where(
                    symbol =>
                        symbol.Symbol.InstrumentType == SymbolType.Stock &&
                        (symbolFilter == null ||
                         symbolFilter.Contains(symbol.Symbol)))
                .OrderBy(symbol => symbol.SymbolName, StringComparer.Ordinal)
                .ToList();

        if (symbolConfigs.Count == 0)
        {
            // With no matching symbols the method returns before any account, date or engine
            // check, so a run with no stocks never fails here.
            return;
        }

        // This check comes after symbol selection because the account list is needed below to
        // resolve each symbol's execution account.
        if (configuration.ExecutionAccounts.Count == 0)
        {
            throw new InvalidOperationException(
                "Corporate-action capture requires at least one execution account.");
        }

        // A date of Unspecified or Local kind is rejected even if it holds the intended instant,
        // because the window checks below compare it with UTC action times.
        if (configuration.StartDate.Kind != DateTimeKind.Utc ||
            configuration.EndDate.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException(
                "Backtest start and end dates must be UTC for corporate-action capture.");
        }

        if (!MIDASNative.GetInfo().Capabilities.HasFlag(
                NativeEngineCapabilities.CorporateActions))
        {
            throw new NativeEngineException(
                "The native engine does not support corporate actions.");
        }

        // An override, when given, replaces the engine's loader only for this capture.
        var dataLoader =
            dataLoaderOverride ?? _dataLoader;

        var corporateActionSource =
            dataLoader as ICorporateActionSource;

        if (corporateActionSource == null)
        {
            throw new NotSupportedException(
                "Corporate-action capture requires a data loader that implements ICorporateActionSource.");
        }

        // Keys pair the symbol with the provider id, so one id may appear once under each symbol,
        // and the set spans every symbol in this call.
        var seenActionStableIds =
            new HashSet<(Symbol, string)>();

        foreach (var symbolConfig in symbolConfigs)
        {
            ct.ThrowIfCancellationRequested();

            var policy =
                symbolConfig.CorporateActionPolicy;

            policy.Validate(symbolConfig.Symbol);

            // Single throws when no account, or more than one, has the symbol's account id.
            var executionAccount =
                configuration.ExecutionAccounts.Single(
                    account =>
                        account.AccountId == symbolConfig.ExecutionAccountId);

            policy.ValidateExecutionIdentity(
                symbolConfig.Symbol,
                executionAccount.BrokerId,
                executionAccount.BrokerAccountId,
                executionAccount.IsSimulatedAccount);

            if (symbolConfig.IsCurrencyConversionOnly)
            {
                throw new InvalidOperationException(
                    $"Currency-conversion-only symbol {symbolConfig.Symbol} cannot take part in corporate-action capture.");
            }

            // Price basis is checked per symbol, so one symbol reporting a basis other than raw
            // original prices stops the whole capture.
            var priceBasis =
                corporateActionSource.GetCorporateActionPriceBasis(
                    symbolConfig.Symbol);

            if (priceBasis !=
                CorporateActionPriceBasis.RawOriginal)
            {
                throw new InvalidOperationException(
                    $"Corporate-action policy version {policy.Version} for {symbolConfig.Symbol} requires raw original prices; source reports {priceBasis}.");
            }

            // The fingerprint is taken once per symbol and stored on every event from that symbol,
            // tying the events to the source state they were read from.
            var sourceFingerprint =
                corporateActionSource
                    .CaptureCorporateActionSourceFingerprint(
                        symbolConfig.Symbol);

            ValidateCorporateActionSourceFingerprint(
                symbolConfig.Symbol,
                sourceFingerprint);

            // A daily window start, when given, replaces the start date as the lower bound, and
            // the window check below uses the same bound.
            await foreach (
                var action in
                    corporateActionSource.LoadCorporateActionsAsync(
                            symbolConfig.Symbol,
                            dailyWindowStartUtc ?? configuration.StartDate,
                            configuration.EndDate,
                            ct)
                        .ConfigureAwait(false))
            {
                ArgumentNullException.ThrowIfNull(action);

                // Both ends are inclusive: an action exactly at the window start or at the end
                // date passes.
                if (action.EffectiveAtUtc.Kind != DateTimeKind.Utc ||
                    action.EffectiveAtUtc <
                        (dailyWindowStartUtc ?? configuration.StartDate) ||
                    action.EffectiveAtUtc > configuration.EndDate)
                {
                    throw new InvalidDataException(
                        $"Historical corporate action '{action.Id}' is outside the requested UTC window for {symbolConfig.Symbol}.");
                }

                if (action.Symbol != symbolConfig.Symbol)
                {
                    throw new InvalidDataException(
                        $"Historical corporate action symbol {action.Symbol} does not match {symbolConfig.Symbol}.");
                }

                if (string.IsNullOrWhiteSpace(action.Id))
                {
                    throw new InvalidDataException(
                        $"Historical corporate action for {symbolConfig.Symbol} lacks a stable provider identity.");
                }

                // A repeated symbol and id pair fails the whole capture rather than being skipped.
                if (!seenActionStableIds.Add(
                        (action.Symbol, action.Id)))
                {
                    throw new InvalidDataException(
                        $"Historical corporate action '{action.Id}' appears more than once for {symbolConfig.Symbol}.");
                }

                if (action is HistoricalSplitAction split)
                {
                    if (split.SplitFrom <= 0 ||
                        split.SplitTo <= 0)
                    {
                        throw new InvalidDataException(
                            $"Historical split '{split.Id}' has invalid factors.");
                    }

                    // The same pair is given as share factors and as the adjustment ratio; for a
                    // split with SplitFrom 1 and SplitTo 2, the ratio passed is 1 over 2.
                    MIDASNative.ApplyCorporateActionSplit(
                        splitFrom:
                            split.SplitFrom,
                        splitTo:
                            split.SplitTo,
                        adjustmentNumerator:
                            split.SplitFrom,
                        adjustmentDenominator:
                            split.SplitTo);

                    // A split adds one timeline event at its effective time.
                    _corporateActionTimeline.Add(
                        new CorporateActionDocumentEvent(
                            split.EffectiveAtUtc,
                            CorporateActionTimelineKind.Split,
                            split,
                            policy,
                            sourceFingerprint));

                    continue;
                }

                // Only splits and cash dividends are accepted; any other action type stops
                // capture.
                if (action is not HistoricalCashDividendAction dividend)
                {
                    throw new NotSupportedException(
                        $"Historical corporate action has unsupported type '{action.GetType().Name}'.");
                }

                // The currency must be three characters in the ASCII range, so "USD" passes, while
                // a two-letter code or one with an accented letter fails.
                if (dividend.CashAmountPerShare <= 0 ||
                    dividend.Currency.Length != 3 ||
                    dividend.Currency.Any(character => character > sbyte.MaxValue))
                {
                    throw new InvalidDataException(
                        $"Historical dividend '{dividend.Id}' has an invalid amount or currency.");
                }

                // A missing pay date is allowed; a pay date equal to the ex date passes, while one
                // a day earlier fails.
                if (dividend.PayDateUtc != null &&
                    (dividend.PayDateUtc.Value.Kind != DateTimeKind.Utc ||
                     dividend.PayDateUtc.Value < dividend.ExDateUtc))
                {
                    throw new InvalidDataException(
                        $"Historical dividend '{dividend.Id}' has an invalid pay date.");
                }

                // The ordinal comparison makes "usd" differ from "USD", so the code must match the
                // symbol's profit currency exactly.
                if (!string.Equals(
                        dividend.Currency,
                        symbolConfig.ProfitCurrency,
                        StringComparison.Ordinal))
                {
                    throw new NotSupportedException(
                        $"Historical dividend for {symbolConfig.Symbol} is {dividend.Currency}, but this backtest requires {symbolConfig.ProfitCurrency}.");
                }

                // The result is discarded; the call runs the native dividend calculation for one
                // share at a fee multiplier of one with this amount, so any exception it raises
                // stops capture before an event is added.
                _ = MIDASNative.CalculateCorporateActionDividend(
                    heldQuantity: 1m,
                    cashAmountPerShare:
                        dividend.CashAmountPerShare,
                    feeMultiplier: 1m);

                ValidateDividendEntitlement(
                    configuration,
                    symbolConfig,
                    dividend);

                // The entitlement event is dated at the ex date, which is the time the sort below
                // uses for it.
                _corporateActionTimeline.Add(
                    new CorporateActionDocumentEvent(
                        dividend.ExDateUtc,
                        CorporateActionTimelineKind.DividendEntitlement,
                        dividend,
                        policy,
                        sourceFingerprint));

                // A dividend paid after the end date, or with no pay date, yields only the
                // entitlement event.
                if (dividend.PayDateUtc != null &&
                    dividend.PayDateUtc.Value <= configuration.EndDate)
                {
                    _corporateActionTimeline.Add(
                        new CorporateActionDocumentEvent(
                            dividend.PayDateUtc.Value,
                            CorporateActionTimelineKind.DividendPayment,
                            dividend,
                            policy,
                            sourceFingerprint));
                }
            }
        }

        // With a filter, the first _appliedCorporateActionCount entries are removed; events from
        // this call were appended after them, and the removal happens before sorting.
        if (symbolFilter != null &&
            _appliedCorporateActionCount > 0)
        {
            _corporateActionTimeline.RemoveRange(
                0,
                _appliedCorporateActionCount);

            _appliedCorporateActionCount = 0;
        }

        // Events at the same effective time are ordered by SymbolOrder, and the ordinal symbol
        // order used above does not decide their place.
        _corporateActionTimeline.Sort(
            static (left, right) =>
            {
                var byDate =
                    left.EffectiveAtUtc.CompareTo(
                        right.EffectiveAtUtc);

                return byDate != 0
                    ? byDate
                    : left.SymbolOrder.CompareTo(
                        right.SymbolOrder);
            });
    }
}
