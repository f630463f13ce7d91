/*
 * Validates a backtest configuration before a run and applies historical cash dividends and splits
 * during it. Validation checks terminal position handling, UTC dates, account and reporting
 * currencies, conversion routes, and per-symbol spread, price increment, futures roll, corporate
 * action and depth settings, throwing ArgumentException at the first failure. A cash dividend
 * looks up the components stored under its symbol and id, prepares one cash adjustment per
 * component, and builds the matching ledger entries and profit points. Those are appended only
 * after the commit and the removal of the stored components. A split rewrites every stored price
 * for its symbol through A, including price state held in xv when present.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.Diagnostics;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Native;
using WELVORO.Optimization;
using Resources;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// When supportsTerminalPositionHandling is false, any configured terminal position handling is
    /// rejected. Checks run in a fixed order, so when a config breaks several rules the message
    /// reflects the first one reached.
    /// </summary>
    private static void ValidateBacktestConfig(BacktestConfig config, bool supportsTerminalPositionHandling)
    {
        // The nested Validate calls run before the cross-field checks below, so an invalid
        // terminal handling object fails there before the broker-managed or MarksOpen checks.
        if (config.TerminalPositionHandling != null) config.TerminalPositionHandling.Validate();
        foreach (ExecutionAccountConfig account in config.ExecutionAccounts.ToList())
        {
            if (account.PercentageSwapValuation != null) account.PercentageSwapValuation.Validate();
        }
        if (config.TerminalPositionHandling != null)
        {
            if (config.BrokerManagedExecution) throw new ArgumentException(Messages.PANIC1());
            if (!supportsTerminalPositionHandling) throw new ArgumentException(Messages.PANIC2());
            if (config.TerminalPositionHandling.MarksOpen) throw new ArgumentException(Messages.PANIC3());
        }
        // A DateTimeKind of Local or Unspecified is rejected even when the clock value would match
        // UTC.
        if (config.StartDate.Kind != DateTimeKind.Utc || config.EndDate.Kind != DateTimeKind.Utc) throw new ArgumentException(Messages.PANIC4());
        if (config.ExecutionAccounts.Any(candidate => candidate.BaseCurrency == Messages.PANIC5())) throw new ArgumentException(Messages.PANIC6());
        if (config.PortfolioReportingCurrency != Messages.PANIC7()) throw new ArgumentException(Messages.PANIC8());
        // Without conversion routes, live conversion quotes must be empty. Each account whose
        // currency differs from the compared value also needs at least one Forex symbol with that
        // currency as its base or quote. For example, an account whose symbols are all equities
        // throws.
        if (config.CurrencyConversionRoutes.Count == 0)
        {
            if (config.LiveCurrencyConversionQuotes.Count != 0) throw new ArgumentException(Messages.PANIC9());
            foreach (ExecutionAccountConfig account in config.ExecutionAccounts.Where(candidate => candidate.AccountCurrency != Messages.PANIC5()))
            {
                List<SymbolConfig> conversionSymbols = config.Symbols.Where(s => s.Symbol.AssetClass == AssetClass.Forex &&
                    (s.Symbol.BaseCurrency == account.AccountCurrency || s.Symbol.QuoteCurrency == account.AccountCurrency)).ToList();
                if (conversionSymbols.Count == 0) throw new ArgumentException(Messages.PANIC11());
            }
        }
        if (config.HistoricalQuoteExecution != null && config.BrokerManagedExecution)
            throw new ArgumentException(Messages.PANIC13());
        foreach (SymbolConfig symbol in config.Symbols)
        {
            // SourceResolution overrides DataResolution when it is set. SourceBidAsk needs
            // DataResolution to be one minute and this resolved source value to be tick data.
            Timeframe resolution = symbol.SourceResolution ?? symbol.DataResolution;
            if (symbol.SpreadModel == ExecutionSpreadModel.SourceBidAsk && symbol.DataResolution != Timeframe.OneMinute)
                throw new ArgumentException(Messages.PANIC14());
            if (symbol.SpreadModel == ExecutionSpreadModel.SourceBidAsk && !resolution.IsTick)
                throw new ArgumentException(Messages.PANIC15());
            // Zero and negative multiples are rejected.
            if (symbol.MinProfitCommissionMultiple <= decimal.Zero) throw new ArgumentException(Messages.PANIC16());
            if (symbol.ProfitCurrency != Messages.PANIC7())
                throw new ArgumentException(Messages.PANIC17());
            // Exactly one increment rule is accepted, and its lower edge must be zero. An empty
            // list or one with several bands throws.
            if (symbol.PriceIncrementRules.Count != 1)
                throw new ArgumentException(Messages.PANIC18());
            PriceIncrementRule rule = symbol.PriceIncrementRules[0];
            if (rule.LowerEdge != decimal.Zero) throw new ArgumentException(Messages.PANIC19());
            // Futures, options, CME-market symbols and any symbol with a futures contract need at
            // least one roll entry.
            if (symbol.FuturesRolls.Count == 0 &&
                (symbol.FuturesContract != null ||
                 symbol.Symbol.Market == Market.Cme ||
                 symbol.Symbol.AssetClass == AssetClass.Future ||
                 symbol.Symbol.AssetClass == AssetClass.Option))
                throw new ArgumentException(Messages.PANIC20());
            // Equities must carry a corporate action policy. Other asset classes may omit it.
            if (symbol.CorporateActionPolicy == null && symbol.Symbol.AssetClass == AssetClass.Equity)
                throw new ArgumentException(Messages.PANIC21());
            if (symbol.CommissionCurrency != Messages.PANIC7()) throw new ArgumentException(Messages.PANIC22());
            if (symbol.MarketDepthReplay == null && (symbol.RequireHistoricalFillDepth || symbol.DefaultCurveLevels != null))
                throw new ArgumentException(Messages.PANIC23());
        }
    }

    /// <summary>
    /// adjustments[index] is paired with Components[index], so the prepare call must return one
    /// adjustment per component, in the same order.
    /// </summary>
    private void ApplyCashDividend(HistoricalCashDividendAction action, CorporateActionPolicy policy, CorporateActionSourceFingerprint fingerprint)
    {
        var key = (action.Symbol, action.Id);
        if (!yi.TryGetValue(key, out var components))
        {
            throw new InvalidDataException(Messages.PANIC24() + action.Id + Messages.PANIC25());
        }

        if (!action.PayDateUtc.HasValue)
        {
            throw new InvalidDataException(Messages.PANIC24() + action.Id + Messages.PANIC26());
        }

        // The adjustments are only posted by the commit call further down, after every ledger
        // entry and profit point has been built.
        var adjustments = wj.PrepareCorporateActionCashAdjustments(
            action.Symbol,
            action.Currency,
            components.Components.Select(component => component.SourceAmount).ToArray(),
            action.PayDateUtc!.Value);
        var ledgerEntries = new List<CorporateActionLedgerEntry>(components.Components.Count);
        var tradeProfitPoints = new List<TimeWeightedTradeProfitPoint>(components.Components.Count);
        for (var index = 0; index < components.Components.Count; index++)
        {
            var identity = components.Components[index];
            var adjustment = adjustments[index];
            ledgerEntries.Add(new CorporateActionLedgerEntry
            {
                ActionId = action.Id,
                ActionType = Messages.PANIC29(),
                PolicyVersion = policy.Version,
                Symbol = action.Symbol,
                ExecutionAccountId = wj.GetExecutionAccountId(action.Symbol),
                ActionSourceLabel = fingerprint.SourceLabel,
                ActionSourceSha256 = fingerprint.Sha256,
                PositionIdentity = identity.PositionIdentity,
                EffectiveAtUtc = action.ExDateUtc,
                PostedAtUtc = action.PayDateUtc!.Value,
                SignedEntitledQuantity = identity.SignedEntitledQuantity,
                SourceAmount = identity.SourceAmount,
                SourceCurrency = action.Currency,
                AccountAmount = adjustment.AccountAmount,
                ReportingAmount = adjustment.ReportingAmount
            });
            // Profit points record the reporting-currency amount at the pay date.
            tradeProfitPoints.Add(new TimeWeightedTradeProfitPoint(action.PayDateUtc!.Value, adjustment.ReportingAmount));
        }

        // Capacity is reserved before the commit, so the AddRange calls that follow it need no
        // reallocation once the cash has been posted.
        yj.EnsureCapacity(yj.Count + ledgerEntries.Count);
        yz.EnsureCapacity(yz.Count + tradeProfitPoints.Count);
        wj.CommitCorporateActionCashAdjustments(action.Symbol, adjustments);
        A(action.PayDateUtc!.Value);
        // Removing the key means a second call for the same symbol and id fails the lookup at the
        // top instead of posting the cash twice.
        if (!yi.Remove(key))
        {
            throw new InvalidDataException(Messages.PANIC27() + action.Id + Messages.PANIC28());
        }
        yj.AddRange(ledgerEntries);
        yz.AddRange(tradeProfitPoints);
    }

    /// <summary>
    /// Each store is rewritten only when it already holds an entry for the symbol. Symbols with
    /// nothing stored are left as they are. The same action is passed by ref to every A call.
    /// </summary>
    private void ApplySplit(HistoricalSplitAction action)
    {
        if (xx.TryGetValue(action.Symbol, out var referencePrices))
        {
            // Item1 is kept unchanged. Item2 is always passed through A, while Item3 and Item4 go
            // through A only when they are non-null, so null stays null.
            xx[action.Symbol] = (referencePrices.Item1, A(referencePrices.Item2, ref action), referencePrices.Item3 == null ? null : A(referencePrices.Item3.Value, ref action), referencePrices.Item4 == null ? null : A(referencePrices.Item4.Value, ref action));
        }

        if (zs.TryGetValue(action.Symbol, out var lastTrade))
        {
            zs[action.Symbol] = A(lastTrade, ref action);
        }

        if (zt.TryGetValue(action.Symbol, out var currencyConversionQuote))
        {
            zt[action.Symbol] = A(currencyConversionQuote, ref action);
        }

        if (zj.TryGetValue(action.Symbol, out var executionQuote))
        {
            zj[action.Symbol] = A(executionQuote, ref action);
        }

        // RebasePriceState is called only when at least one of the four values exists. Each
        // missing value is passed as null.
        if (xv != null)
        {
            var instrument = this.B(action.Symbol);
            var trade = xv.GetLastPrice(instrument);
            var open = xv.GetLastOpenPrice(instrument);
            var quote = xv.GetLastQuote(instrument);
            if (trade.HasValue || open.HasValue || quote.Item1.HasValue || quote.Item2.HasValue)
            {
                xv.RebasePriceState(
                    instrument,
                    trade == null ? null : A(trade.Value, ref action),
                    open == null ? null : A(open.Value, ref action),
                    quote.Item1 == null ? null : A(quote.Item1.Value, ref action),
                    quote.Item2 == null ? null : A(quote.Item2.Value, ref action));
            }
        }
    }
}
