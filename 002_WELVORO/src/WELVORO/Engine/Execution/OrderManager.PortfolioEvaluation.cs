/*
 * Keeps a cached portfolio accounting snapshot for broker-margin-amortized positions and closes
 * hedge positions in full or in part. TryEvaluatePortfolioAccounting reuses the snapshot from
 * GetPortfolioEvaluationState, or rebuilds it through BuildPortfolioEvaluationState when a check
 * fails or the price provider differs. It then reprices only the entries whose price version moved
 * and passes the arrays to NativeEngine. A snapshot stays valid only while csj is unchanged, cqo
 * and the hedge positions are empty, and the accounts and open positions match by reference and
 * order. RemoveSymbol bumps csj, so any snapshot taken before a removal is dropped.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// ToArray returns a new array, so later changes to cpj do not show through it; only New and
    /// Open trades are kept.
    /// </summary>
    public IReadOnlyList<Trade> PendingResultTrades =>
        cpj.Where(t => t.Status is TradeStatus.New or TradeStatus.Open).ToArray();

    /// <summary>
    /// csj is incremented before anything is removed, so a snapshot built earlier fails its
    /// InputVersion check on the next read.
    /// </summary>
    internal void RemoveSymbol(Symbol s)
    {
        csj++;
        cqe.Remove(s);
        // The removed context also loses the symbol from its own Symbols set, so a later rebuild
        // does not visit it.
        if (cqj.Remove(s, out var context))
            context.Symbols.Remove(s);
        cps.Remove(s);
        cpt.Remove(s);
        cpm.Remove(s);
        cpn.Remove(s);
        cpp.Remove(s);
        cpo.Remove(s);
        cpq.Remove(s);
        cpr.Remove(s);
        cpv.Remove(s);
        cpu.Remove(s);
        cqc.Remove(s);
        cqd.Remove(s);
        cqf.Remove(s);
        cqg.Remove(s);
        cqh.Remove(s);
        cqu.Remove(s);
        csd.Remove(s);
        cqt.Remove(s);
    }

    /// <summary>
    /// Returns null whenever any input differs from the one the snapshot was built from; callers
    /// treat null as a signal to rebuild.
    /// </summary>
    private PortfolioEvaluationState? GetPortfolioEvaluationState()
    {
        var state = cso;
        if (state == null ||
            state.InputVersion != csj)
        {
            return null;
        }

        // These are the same exclusions BuildPortfolioEvaluationState applies, so a snapshot is
        // never reused while queued cqo items or hedge positions exist.
        if (cqo.Count != 0 ||
            coz.GetHedgePositions(null).Count != 0)
        {
            return null;
        }

        if (state.Accounts.Length != cqi.Count)
            return null;

        // Matching is by reference and by position, so the same accounts in a different
        // enumeration order still invalidate the snapshot.
        var index = 0;
        foreach (var context in cqi.Values)
        {
            if (!ReferenceEquals(context, state.Accounts[index++]))
                return null;
        }

        var openPositions = coz.GetOpenPositions();
        if (openPositions.Count != state.OpenPositions.Length)
            return null;

        index = 0;
        foreach (var position in openPositions)
        {
            if (!ReferenceEquals(position, state.OpenPositions[index++]))
                return null;
        }

        return state;
    }

    /// <summary>
    /// Searches the valid snapshot's accounts by reference; when there is no valid snapshot or the
    /// context is absent it returns false and leaves entryMargin at zero.
    /// </summary>
    private bool TryGetCachedEntryMargin(AccountContext context, out decimal entryMargin)
    {
        entryMargin = default;
        var state = GetPortfolioEvaluationState();
        if (state == null)
            return false;

        for (var a = 0; a < state.Accounts.Length; a++)
        {
            if (!ReferenceEquals(state.Accounts[a], context))
                continue;

            entryMargin = state.EntryMargins[a];
            return true;
        }

        return false;
    }

    private bool TryEvaluatePortfolioAccounting(
        Func<Symbol, bool, decimal> priceProvider,
        decimal freeMarginFloor,
        decimal marginStopoutLevel,
        DateTime tickUtc,
        out NativePortfolioAccountingObservation observation)
    {
        observation = default;
        var state = GetPortfolioEvaluationState();
        // Cached position inputs were priced with the stored delegate, so a provider that is not
        // equal forces a full rebuild.
        if (state != null && !state.PriceProvider.Equals(priceProvider))
            state = null;
        if (state == null)
            state = BuildPortfolioEvaluationState(priceProvider, tickUtc);
        if (state == null)
            return false;

        var priceKeyResolver = csn;
        // Only entries whose price key now resolves to a different version are repriced; for
        // example, a stored version 7 against a resolved 8 rebuilds that input and stores 8.
        for (var i = 0; i < state.Entries.Length; i++)
        {
            var entry = state.Entries[i];
            var priceVersion = priceKeyResolver(entry.PriceKey);
            if (priceVersion == entry.PriceVersion)
                continue;

            var position = entry.Position;
            state.PositionInputs[i] = BuildNativePortfolioPositionInput(
                entry.AccountIndex,
                position.Symbol,
                position.AveragePrice,
                Math.Abs(position.Quantity),
                position.IsLong,
                priceProvider(position.Symbol, position.IsLong),
                tickUtc);
            entry.PriceVersion = priceVersion;
            // The entry is written back so the new version persists even when array elements are
            // copied by value.
            state.Entries[i] = entry;
        }

        observation = NativeEngine.EvaluatePortfolioAccountingObservation(
            state.PositionInputs,
            state.AccountInputs,
            freeMarginFloor,
            marginStopoutLevel);
        // Counted on every successful evaluation, so a call that had to rebuild increments both
        // the build and the hit counters.
        HistoricalQuoteValuationCacheHits++;
        return true;
    }

    private PortfolioEvaluationState? BuildPortfolioEvaluationState(
        Func<Symbol, bool, decimal> priceProvider,
        DateTime tickUtc)
    {
        // The cache is cleared first, so any early return below leaves no stale snapshot in place.
        cso = null;
        if (cqo.Count != 0)
            return null;

        if (coz.GetHedgePositions(null).Count != 0)
            return null;

        var contexts = cqi.Values.ToArray();
        var entryMargins = new decimal[contexts.Length];
        var accountInputs = new NativePortfolioAccountObservation[contexts.Length];
        var entries = new List<PortfolioProtectedEvaluationEntry>();
        var positionInputs = new List<NativePortfolioPositionObservation>();
        var epochResolver = csm;
        var priceKeyResolver = csn;

        for (var a = 0; a < contexts.Length; a++)
        {
            var s = contexts[a];
            // Every account must use the currency crv, otherwise no snapshot is built.
            if (!string.Equals(
                    s.Config.AccountCurrency,
                    crv,
                    StringComparison.Ordinal))
            {
                return null;
            }

            entryMargins[a] = ResolveCurrentEntryMargin(s);
            accountInputs[a] = new NativePortfolioAccountObservation(
                s.Cash,
                entryMargins[a],
                ResolveBalanceToAccountRateAfterConversion(
                    s.Config.AccountCurrency,
                    crv,
                    tickUtc));

            foreach (var symbol in s.Symbols)
            {
                // Only symbols in BrokerMarginAmortized mode that hold an open position become
                // entries.
                if (GetAccountingMode(symbol) !=
                    PositionAccountingMode.BrokerMarginAmortized)
                {
                    continue;
                }

                if (!coz.TryGetOpenPosition(symbol, out var position))
                    continue;

                // A profit currency that differs from the account currency aborts the whole build
                // rather than skipping the position.
                if (!string.Equals(
                        GetProfitCurrency(symbol),
                        s.Config.AccountCurrency,
                        StringComparison.Ordinal))
                {
                    return null;
                }

                // The resolved key is stored with the entry as the baseline that
                // TryEvaluatePortfolioAccounting later compares against.
                var epochIndex = epochResolver(position.Symbol);
                var priceKey = priceKeyResolver(epochIndex);
                positionInputs.Add(BuildNativePortfolioPositionInput(
                    a,
                    position.Symbol,
                    position.AveragePrice,
                    Math.Abs(position.Quantity),
                    position.IsLong,
                    priceProvider(position.Symbol, position.IsLong),
                    tickUtc));
                entries.Add(new PortfolioProtectedEvaluationEntry(
                    a,
                    position,
                    epochIndex,
                    priceKey));
            }
        }

        // Any open position that was not collected makes the counts differ; for example, 3 open
        // positions with 2 entries yields null.
        var openPositions = coz.GetOpenPositions().ToArray();
        if (openPositions.Length != entries.Count)
            return null;

        HistoricalQuoteValuationCacheBuilds++;
        var state = new PortfolioEvaluationState
        {
            InputVersion = csj,
            PriceProvider = priceProvider,
            Accounts = contexts,
            OpenPositions = openPositions,
            EntryMargins = entryMargins,
            AccountInputs = accountInputs,
            PositionInputs = positionInputs.ToArray(),
            Entries = entries.ToArray(),
        };
        cso = state;
        return state;
    }

    /// <summary>
    /// Returns null for an unknown id, and throws for a non-positive id, a non-Hedged symbol, a
    /// quantity out of range or a missing open entry trade.
    /// </summary>
    public Trade? CloseHedgePositionPendingResult(long hedgePositionId, decimal closeQuantity, DateTime closeTimeUtc)
    {
        if (hedgePositionId <= 0) throw new ArgumentOutOfRangeException(nameof(hedgePositionId));
        var hedge = coz.GetHedgePosition(hedgePositionId);
        if (hedge == null) return null;
        if (GetAccountingMode(hedge.Symbol) != PositionAccountingMode.Hedged)
            throw new InvalidOperationException(
                $"Hedge close on {hedge.Symbol} is not supported for its accounting mode.");
        // The valid quantity is the range from just above zero up to and including the hedge
        // quantity; the upper bound selects a full close.
        if (closeQuantity <= 0m || closeQuantity > hedge.Quantity)
            throw new ArgumentOutOfRangeException(nameof(closeQuantity));

        var closeUtc = NormalizeUtc(closeTimeUtc);
        if (!cqz.TryGetValue(hedge.Id, out var entry) || !entry.IsOpen)
            throw new InvalidDataException(
                $"Hedge {hedge.Id} on {hedge.Symbol} has no immediate inverse entry trade (trade stream invariant).");

        var fullClose = closeQuantity == hedge.Quantity;
        // A full close cancels pending orders that target this hedge; it iterates a copy so that
        // the cancellations can change PendingOrders during the loop.
        if (fullClose)
        {
            foreach (var order in PendingOrders.ToArray())
            {
                if (order.TargetPositionId == hedge.Id)
                    CancelPendingOrderFromBroker(order.Id, closeUtc);
            }
        }

        var accounting = NativeEngine.CloseHedgePosition(
            hedge.EntryPrice,
            hedge.EntryPrice,
            closeQuantity,
            GetContractSize(hedge.Symbol),
            GetLeverage(hedge.Symbol),
            0m,
            hedge.IsLong);
        ApplyHedgeCloseAccounting(hedge, closeQuantity, accounting, 0m, closeUtc, 0m, 0m, 0m, null);

        if (fullClose)
        {
            // On a full close the entry trade is closed and swapped into the pending results, and
            // the hedge is removed from cqz, coz and cqw before the symbol is invalidated and the
            // event is published.
            var closedTrade = CloseEntryTrade(entry, closeUtc);
            ReplacePendingResultTrade(entry, closedTrade);
            cqz.Remove(hedge.Id);
            coz.CloseHedgePosition(hedge.Id);
            cqw.Remove(hedge.Id);
            MarkHedgeClosedForSession(hedge.Symbol, closeUtc.Date, hedge.Id);
            InvalidateSymbol(hedge.Symbol);
            PublishTradeEvent(new TradeEvent(closedTrade, false, null));
            return closedTrade;
        }

        // On a partial close, for example 2 of 5, the hedge is reduced by 2 and the remainder
        // becomes the tracked entry in cqz, so a later close splits it again.
        var (closedPart, remainder) = SplitEntryTrade(entry, closeQuantity, closeUtc);
        coz.ReduceHedgePosition(hedge.Id, closeQuantity);
        ReplacePendingResultTrade(entry, remainder);
        AddPendingResultTrade(closedPart);
        cqz[hedge.Id] = remainder;
        InvalidateSymbol(hedge.Symbol);
        // The closed part is published with false and the still-open remainder with true.
        PublishTradeEvent(new TradeEvent(closedPart, false, null));
        PublishTradeEvent(new TradeEvent(remainder, true, null));
        return closedPart;
    }
}
