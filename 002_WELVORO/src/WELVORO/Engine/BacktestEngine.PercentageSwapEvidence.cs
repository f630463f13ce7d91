/*
 * Collects quote evidence and percentage swap valuation events during a backtest. Initialization
 * sets the flag that turns per-tick quote recording on. For each observation-priced account it
 * also creates an empty event list and stores a SHA-256 hex digest of the swap rates file. Each
 * tick, the latest raw and effective bid/ask for the symbol is stored with an increasing sequence
 * number. Scheduled swaps are either deferred as unresolved events or recorded already resolved,
 * and ResolvePendingPercentageSwaps later prices deferred events at the bid of the current tick
 * and posts the financing adjustments. Terminal marks value open positions at the bid for buys and
 * at the ask for sells.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.Buffers;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace WELVORO.Engine;

/// <summary>
/// Main backtesting engine that simulates market making strategy execution.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private void InitializePercentageSwapEvidence(BacktestConfig config)
    {
        // The flag is true when terminal position handling is configured or any account reports a
        // feasible terminal reserve; when it is false, UpdateActiveQuoteQualityState stores
        // nothing.
        zh =
            config.TerminalPositionHandling is not null ||
            config.ExecutionAccounts.Any(a => a.PercentageSwapValuation?.IsTerminalReserveFeasible == true);
        // Only observation-priced accounts get an entry here, and ResolvePendingPercentageSwaps
        // and TryRecordPercentageSwapEvent later index zc by account id without TryGetValue,
        // relying on that entry.
        foreach (var account in config.ExecutionAccounts.Where(a => a.PercentageSwapValuation?.IsObservationPriced == true))
        {
            zc[account.Id] = new();
            // A missing rates file makes File.OpenRead throw and stops initialization; each stream
            // is disposed at the end of its iteration.
            using var stream = File.OpenRead(account.SwapRatesPath);
            // SHA-256 over the whole file gives 32 bytes, which render as 64 lowercase hex
            // characters.
            zd[account.Id] = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Records the raw and effective quote of the tick for later percentage swap valuation.
    /// Observation-priced valuation requires a single, unaggregated source tick.
    /// </summary>
    private void UpdateActiveQuoteQualityState(
        SymbolConfig symbolCfg,
        in WELVORO.Data.Loading.CachedTickData raw,
        in WELVORO.Data.Loading.CachedTickData effective)
    {
        if (!zh)
            return;
        // For symbols using any other spread model, any earlier stored quote is left as it was.
        if (symbolCfg.SpreadModel != ExecutionSpreadModel.SourceBidAsk)
            return;

        // Single throws unless exactly one account has the symbol's account id.
        var requiresSourceTick =
            (xp.TerminalPositionHandling?.MarksOpen ?? false) ||
            (xp.ExecutionAccounts.Single(a => a.Id == wj.GetExecutionAccountId(symbolCfg.Symbol))
                .PercentageSwapValuation?.IsObservationPriced ?? false);
        if (requiresSourceTick)
        {
            // A tick merged from several source ticks is rejected, and so is one whose aggregate
            // end differs from its timestamp; for example, SourceTickCount 3 throws even when both
            // timestamps match.
            var discontinuousStart = raw.SourceTickCount != 1;
            var confidentialBefore = raw.AggregateEndTimestamp != raw.Timestamp;
            if (discontinuousStart || confidentialBefore)
                throw new InvalidDataException("Quote evidence requires a single, unaggregated source tick.");
        }

        // Overwrites the symbol's entry so that only the latest quote is kept, and
        // Interlocked.Increment gives each stored quote a sequence number one above the previous
        // one.
        za[symbolCfg.Symbol] = new N(
            raw.Timestamp, raw.BidPrice.Value, raw.AskPrice.Value,
            effective.BidPrice.Value, effective.AskPrice.Value,
            Interlocked.Increment(ref zf),
            symbolCfg.RecordedQuoteScenario is null ? null : "recorded-quote-scenario");
    }

    /// <summary>
    /// Creates an unresolved percentage swap valuation event for a scheduled swap of an open position.
    /// </summary>
    private PercentageSwapValuationEvent CreatePercentageSwapEvent(
        OrderManager.SwapPositionSnapshot position, SwapSymbolSettings rate, DateTime scheduled, int multiplier)
    {
        // Single throws if the symbol is not configured exactly once. The event starts unresolved
        // with reason NoFinalObservation, and callers override fields with a with-expression.
        var symbolCfg = xp.Symbols.Single(s => s.Symbol.Equals(position.Symbol));
        var evt = new PercentageSwapValuationEvent
        {
            Id = Interlocked.Increment(ref ze),
            InstrumentId = symbolCfg.InstrumentId,
            Symbol = symbolCfg.ProviderSymbol.ToString(),
            TradeId = position.TradeId, HedgePositionId = position.HedgePositionId,
            ScheduledUtc = scheduled, EntryUtc = position.EntryTimeUtc,
            Direction = position.Direction.ToString(), Quantity = position.Quantity,
            ContractSize = wj.GetContractSize(position.Symbol),
            Rate = rate.GetRate(position.Direction), Multiplier = multiplier,
            GracePeriods = rate.SkipSwapPeriods,
            Status = SwapValuationStatuses.UnresolvedExternalBid,
            Reason = SwapValuationReasons.NoFinalObservation
        };
        return evt;
    }

    /// <summary>
    /// Returns false, recording nothing, unless the rate is percentage-based and the account is
    /// observation-priced. True means the event waits for ResolvePendingPercentageSwaps.
    /// </summary>
    private bool TryRecordPercentageSwapEvent(
        OrderManager.SwapPositionSnapshot position,
        SwapSymbolSettings rate,
        DateTime scheduled,
        int multiplier)
    {
        var accountId = wj.GetExecutionAccountId(position.Symbol);
        var account = xp.ExecutionAccounts.Single(a => a.Id == accountId);
        if (rate.CalculationType != SwapCalculationType.Percentage || account.PercentageSwapValuation?.IsObservationPriced != true)
            return false;

        zc[accountId].Add(CreatePercentageSwapEvent(position, rate, scheduled, multiplier));
        return true;
    }

    /// <summary>
    /// Records a swap whose price and amounts the caller already computed as resolved at the
    /// scheduled time. It returns without recording if the rate is not percentage-based or the
    /// account has no event list.
    /// </summary>
    private void ResolvePercentageSwap(
        OrderManager.SwapPositionSnapshot position,
        SwapSymbolSettings rate,
        DateTime scheduled,
        int multiplier,
        decimal valuationPrice,
        decimal amountAccount,
        decimal amountReporting)
    {
        var accountId = wj.GetExecutionAccountId(position.Symbol);
        if (rate.CalculationType != SwapCalculationType.Percentage ||
            !zc.TryGetValue(accountId, out var events))
            return;
        // Quote fields are filled only when zb has a quote for the symbol at or before the
        // scheduled time; otherwise they stay null while the price and amounts are still set.
        var hasQuote = zb.TryGetValue(position.Symbol, out var quote) && quote.Time <= scheduled;

        events.Add(CreatePercentageSwapEvent(position, rate, scheduled, multiplier) with
        {
            Status = SwapValuationStatuses.ComputedReserved,
            Reason = SwapValuationReasons.FinalPriceResolved,
            ValuationUtc = scheduled,
            PostingUtc = scheduled,
            QuoteUtc = hasQuote ? quote.Time : null,
            ValuationPrice = valuationPrice,
            RawBid = hasQuote ? quote.RawBid : null,
            RawAsk = hasQuote ? quote.RawAsk : null,
            EffectiveBid = hasQuote ? quote.Bid : null,
            EffectiveAsk = hasQuote ? quote.Ask : null,
            QuoteRecipeRevision = hasQuote ? quote.Recipe : null,
            QuoteReplaySequence = hasQuote ? quote.Sequence : null,
            AmountAccountCurrency = amountAccount,
            AmountReportingCurrency = amountReporting
        });
    }

    /// <summary>
    /// Values the pending percentage swap events of the symbol's instrument at the quote
    /// of the current tick and books the resulting financing adjustments.
    /// </summary>
    private void ResolvePendingPercentageSwaps(WELVORO.Core.Models.Symbol symbol, DateTime exchangeTime)
    {
        var accountId = wj.GetExecutionAccountId(symbol);
        if (xp.ExecutionAccounts.Single(a => a.Id == accountId).PercentageSwapValuation?.IsObservationPriced != true)
            return;
        // Only a quote stamped exactly at exchangeTime, meaning one stored on this tick, is
        // accepted; an older quote throws.
        if (!za.TryGetValue(symbol, out var quote) || quote.Time != exchangeTime)
            throw new InvalidDataException("No quote is available at the swap valuation time.");

        // Events are matched by instrument id, so events for any symbol of this account that
        // shares the instrument are candidates.
        var instrumentId = xp.Symbols.Single(s => s.Symbol.Equals(symbol)).InstrumentId;
        var events = zc[accountId];
        // Indexed so that each immutable record can be replaced in place with its updated copy.
        for (var i = 0; i < events.Count; i++)
        {
            var evt = events[i];
            // Skips resolved events, other instruments and events not yet due; an event scheduled
            // at 22:00 is skipped at 21:59 and resolved by a tick at 22:00:05.
            if (!string.Equals(evt.InstrumentId, instrumentId, StringComparison.Ordinal) ||
                evt.Status != SwapValuationStatuses.UnresolvedExternalBid ||
                evt.ScheduledUtc > exchangeTime)
                continue;

            if (!wj.GetOpenSwapPositions().Any(p =>
                    p.TradeId == evt.TradeId && p.HedgePositionId == evt.HedgePositionId && p.Symbol.Equals(symbol)))
            {
                // Status stays unresolved, so later ticks check this event again and set the same
                // reason.
                events[i] = evt with { Reason = "position-closed-before-valuation" };
                continue;
            }

            // The bid is used for both directions; when the amount is zero no adjustment is
            // posted, but the event is still marked resolved with zero amounts.
            var amount = NativeEngine.CalculateSwapAmount(
                evt.Rate, evt.Quantity, evt.ContractSize, quote.Bid,
                wj.GetPipSize(symbol), evt.Multiplier, NativeSwapCalculationType.Percentage);
            (decimal, decimal) adjustment = amount != decimal.Zero
                ? wj.ApplyTradeFinancingAdjustment(evt.TradeId, evt.HedgePositionId, symbol, amount, exchangeTime)
                : (decimal.Zero, decimal.Zero);

            events[i] = evt with
            {
                Status = SwapValuationStatuses.ComputedReserved,
                Reason = null,
                ValuationUtc = exchangeTime,
                PostingUtc = exchangeTime,
                QuoteUtc = quote.Time,
                ValuationPrice = quote.Bid,
                RawBid = quote.RawBid,
                RawAsk = quote.RawAsk,
                EffectiveBid = quote.Bid,
                EffectiveAsk = quote.Ask,
                QuoteRecipeRevision = quote.Recipe,
                QuoteReplaySequence = quote.Sequence,
                AmountAccountCurrency = adjustment.Item1,
                AmountReportingCurrency = adjustment.Item2
            };

            // Zero-amount events add nothing to the running totals below.
            if (amount == decimal.Zero)
                continue;

            // The reporting-currency amount is accumulated per direction. Direction is compared as
            // text because the event stores the enum's ToString.
            yz.Add(new TimeWeightedTradeProfitPoint(exchangeTime, adjustment.Item2));
            if (evt.Direction == TradeDirection.Buy.ToString())
            {
                yv += adjustment.Item2;
                yx += evt.Multiplier;
            }
            else
            {
                yw += adjustment.Item2;
                yy += evt.Multiplier;
            }
        }
    }

    private IReadOnlyList<PercentageSwapValuationAudit> BuildPercentageSwapValuationAudits()
    {
        // One audit per observation-priced account, sorted by ordinal id so that the output order
        // does not depend on configuration order.
        return xp.ExecutionAccounts
            .Where(a => a.PercentageSwapValuation?.IsObservationPriced == true)
            .OrderBy(a => a.Id, StringComparer.Ordinal)
            .Select(BuildPercentageSwapValuationAudit)
            .ToArray();
    }

    private TerminalPositionMark BuildTerminalPositionMark(
        OrderManager.SwapPositionSnapshot position, DateTime exchangeTime)
    {
        var symbol = xp.Symbols.Single(s => s.Symbol.Equals(position.Symbol));
        // When the symbol has no state, quoteTime is null, so QuoteUtc and QuoteAgeSeconds are
        // null and ValuationAvailable is false.
        aak.TryGetValue(position.Symbol, out var state);
        var quoteTime = state?.ail;
        var (bid, ask) = GetLatestBidAsk(position.Symbol);
        // Buys are marked at the bid and sells at the ask, the side on which each would close.
        var markPrice = position.Direction == TradeDirection.Buy ? bid : ask;

        // QuoteAgeSeconds for a quote at 12:00:00 and exchangeTime 12:00:10 is 10. The mark counts
        // as current only when the quote time equals exchangeTime and aim is null.
        return new TerminalPositionMark
        {
            TradeId = position.TradeId,
            HedgePositionId = position.HedgePositionId,
            InstrumentId = symbol.InstrumentId,
            Symbol = symbol.ProviderSymbol.ToString(),
            Direction = position.Direction.ToString(),
            Quantity = position.Quantity,
            EntryUtc = position.EntryTimeUtc,
            QuoteUtc = quoteTime,
            Bid = bid,
            Ask = ask,
            MarkSide = position.Direction == TradeDirection.Buy ? "bid" : "ask",
            MarkPrice = markPrice,
            QuoteAgeSeconds = quoteTime.HasValue ? (decimal)(exchangeTime - quoteTime.Value).TotalSeconds : null,
            ValuationAvailable = quoteTime.HasValue && markPrice > decimal.Zero,
            IsCurrent = quoteTime == exchangeTime && state?.aim == null
        };
    }
}
