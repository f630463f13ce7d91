/*
 * Cross-checks the funding and terminal-position audits of a backtest run against the request and
 * the run manifest. Funding audits are checked per account for coverage, identity and counters,
 * then event by event for identity, pending or posted state and, under observation-priced
 * policies, quote data and a recomputed amount. The terminal audit is then checked against the
 * request's policy and window, the summed unresolved funding counts, order dispositions, open
 * positions and legacy forced closures. Each violated rule is reported through Fail with a message
 * naming the area checked.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Engine;

namespace Backtesting;

internal static partial class BacktestAuditValidator
{
    public static void Validate(
        BacktestRequest request,
        IReadOnlyList<PercentageSwapValuationAudit>? audits,
        TerminalPositionAudit? terminal,
        BacktestRunManifest manifest)
    {
        // A null list or any AccountId repeated under ordinal comparison is rejected up front, so
        // later lookups can assume at most one audit per account.
        if (audits is null ||
            audits.Select(static a => a.AccountId).Distinct(StringComparer.Ordinal).Count() != audits.Count)
            Fail("Funding audit is unavailable.");
        // Shared by all audits, so an event id must be unique across the whole run, not just
        // within one account.
        var eventIds = new HashSet<long>();

        // Every swap-enabled account needs exactly one audit; the following loop checks the
        // reverse direction, rejecting audits for unknown or swap-disabled accounts.
        foreach (var account in request.ExecutionAccounts.Where(static account => account.EnableSwaps))
        {
            if (audits!.Count(a => string.Equals(a.AccountId, account.Id, StringComparison.Ordinal)) != 1)
                Fail("Interest-enabled execution account coverage is invalid.");
        }

        foreach (var audit in audits!)
        {
            var account = request.ExecutionAccounts.SingleOrDefault(a => a.Id == audit.AccountId);
            // The manifest entry supplies the swap-rate fingerprint whose Sha256 the audit must
            // repeat.
            var effective = manifest.EffectiveExecutionAccounts.SingleOrDefault(a => a.Id == audit.AccountId);
            if (account is null || !account.EnableSwaps || effective?.SwapRatesFingerprint is null)
                Fail("Funding audit contains an unsupported execution account.");

            // A request without an explicit valuation policy is compared against
            // PercentageSwapValuation.Legacy.
            var valuation = account!.PercentageSwapValuation?.ToCore() ?? PercentageSwapValuation.Legacy;
            // Counters must agree with the event list: pending events are the unresolved ones and
            // posted events the posted ones. Together they must cover every event, so no other
            // status can appear. Completion means zero unresolved, and nulls count as zero in the
            // posted sum. Example: 3 events with 2 posted give PostedEventCount 2,
            // UnresolvedEventCount 1 and AccountingComplete false.
            if (audit.SchemaVersion != 1 || audit.Revision != FundingAuditRevision.Current ||
                audit.AccountCurrency != account.AccountCurrency ||
                audit.SwapRatesSha256 != effective!.SwapRatesFingerprint!.Sha256 ||
                audit.Policy != valuation || audit.Events is null ||
                audit.UnresolvedEventCount != audit.Events.Count(e => e.Status == PercentageSwapValuationStatus.Pending) ||
                audit.PostedEventCount != audit.Events.Count(e => e.Status == PercentageSwapValuationStatus.Posted) ||
                audit.PostedEventCount + audit.UnresolvedEventCount != audit.Events.Count ||
                audit.AccountingComplete != (audit.UnresolvedEventCount == 0) ||
                audit.PostedAmountAccountCurrency != audit.Events.Sum(e => e.PostedAmountAccountCurrency ?? 0m))
                Fail("Funding audit identity does not match the run.");

            foreach (var evt in audit.Events!)
            {
                // The symbol must resolve to one instrument on this account and equal the provider
                // symbol string that BacktestRequestNormalizer builds from that instrument and the
                // accounts keyed by id.
                var instrument = request.Instruments.SingleOrDefault(i => i.Symbol == evt.Symbol);
                // The time rules are: entry at or after StartDate and strictly before
                // ScheduledUtc, and the scheduled time no later than EndDate. HedgePositionId may
                // be null, but a present value must be positive.
                if (instrument is null || instrument.ExecutionAccountId != account.Id ||
                    evt.Symbol != BacktestRequestNormalizer.CreateEngineSymbol(
                        instrument, request.ExecutionAccounts.ToDictionary(a => a.Id)).ToProviderSymbol().ToString() ||
                    evt.Id <= 0 || !eventIds.Add(evt.Id) || evt.TradeId <= 0 || evt.HedgePositionId is <= 0 ||
                    evt.EntryUtc.Kind != DateTimeKind.Utc || evt.ScheduledUtc.Kind != DateTimeKind.Utc ||
                    evt.EntryUtc < request.StartDate || evt.EntryUtc >= evt.ScheduledUtc ||
                    evt.ScheduledUtc > request.EndDate || evt.Quantity <= 0 ||
                    evt.ContractSize != instrument.ContractMultiplier ||
                    evt.Multiplier is not (1 or 3) || evt.GracePeriods < 0 ||
                    evt.Direction is not ("LONG" or "SHORT") || evt.AmountReportingCurrency is not null)
                    Fail("A durable funding event identity is invalid.");

                // A pending event must carry no valuation, posting, quote or amount data at all.
                if (evt.Status == PercentageSwapValuationStatus.Pending)
                {
                    if (evt.ValuationUtc is not null || evt.PostingUtc is not null || evt.QuoteUtc is not null ||
                        evt.QuoteReplaySequence is not null || evt.QuoteRecipeRevision is not null ||
                        evt.RawBid is not null || evt.RawAsk is not null || evt.EffectiveBid is not null ||
                        evt.EffectiveAsk is not null || evt.ValuationPrice is not null ||
                        evt.AmountAccountCurrency is not null)
                        Fail("An undocumented durable funding valuation exists.");
                    continue;
                }

                // A posted event needs a UTC valuation time and a posting time within
                // [ScheduledUtc, EndDate], with valuation no later than posting.
                if (evt.ValuationUtc is not { Kind: DateTimeKind.Utc } || evt.PostingUtc is null ||
                    evt.PostingUtc < evt.ScheduledUtc || evt.PostingUtc > request.EndDate ||
                    evt.ValuationUtc > evt.PostingUtc)
                    Fail("A durable funding posting is invalid.");

                // Policies that are not observation-priced must value exactly at the scheduled
                // time with reason Scheduled, and their quote fields are left unchecked.
                if (!valuation.IsObservationPriced)
                {
                    if (evt.ValuationUtc != evt.ScheduledUtc || evt.Reason != PercentageSwapValuationReason.Scheduled)
                        Fail("Durable valuation policy does not match the funding audit.");
                    continue;
                }

                // The canonical recipe revision is expected only when the instrument has a
                // recorded quote scenario; otherwise QuoteRecipeRevision must be null.
                string? expectedRevision = instrument!.RecordedQuoteScenario is null
                    ? null
                    : RecordedQuoteScenario.CanonicalRevision;
                if (evt.Reason is null || evt.QuoteUtc != evt.PostingUtc || evt.QuoteRecipeRevision != expectedRevision)
                    Fail("A durable SourceBounded funding valuation is invalid.");

                // The amount is recomputed as Rate / 365 / 100 × (price × quantity × contract
                // size) × multiplier, rounded to 2 places away from zero. Long events are priced
                // at the effective bid and short events at the effective ask. Example: rate 3.65,
                // price 100, quantity 2, contract size 1 and multiplier 3 give 0.0001 × 200 × 3 =
                // 0.06.
                if (evt.QuoteReplaySequence is not > 0 || evt.RawBid is not > 0 || evt.RawAsk < evt.RawBid ||
                    evt.ValuationPrice is not > 0 ||
                    evt.ValuationPrice != (evt.Direction == "LONG" ? evt.EffectiveBid : evt.EffectiveAsk) ||
                    evt.AmountAccountCurrency != decimal.Round(evt.Rate / 365m / 100m *
                        (evt.ValuationPrice!.Value * evt.Quantity * evt.ContractSize) * evt.Multiplier,
                        2, MidpointRounding.AwayFromZero))
                    Fail("A durable SourceBounded funding valuation is invalid.");

                // Without a recorded quote scenario no quote transform applies, so the effective
                // bid and ask must equal the raw ones.
                if (instrument.RecordedQuoteScenario is null &&
                    (evt.EffectiveBid != evt.RawBid || evt.EffectiveAsk != evt.RawAsk))
                {
                    Fail("The fallback quote transform is invalid.");
                }
            }
        }

        // A missing terminal audit is accepted only when the request sets no terminal handling and
        // no account has swaps enabled.
        if (terminal is null)
        {
            if (request.TerminalPositionHandling is not null ||
                request.ExecutionAccounts.Any(static account => account.EnableSwaps))
                Fail("Terminal accounting audit is unavailable.");
            return;
        }

        // A request without explicit terminal handling is compared against
        // TerminalPositionHandling.Legacy.
        var policy = request.TerminalPositionHandling?.ToCore() ?? TerminalPositionHandling.Legacy;
        // Completion requires no unresolved funding, no unobserved exposure and no unmatched end
        // orders. The unresolved count must equal the sum over all funding audits, and the times
        // must run last accepted quote ≤ last source observation ≤ accounting end.
        if (terminal.SchemaVersion != 1 || terminal.Policy != policy ||
            terminal.RequestedStartUtc != request.StartDate || terminal.RequestedEndUtc != request.EndDate ||
            terminal.AccountingEndUtc.Kind != DateTimeKind.Utc ||
            terminal.AccountingEndUtc < request.StartDate || terminal.AccountingEndUtc > request.EndDate ||
            terminal.CallbackUtc != terminal.AccountingEndUtc ||
            terminal.Revision != TerminalPositionAccountingRevision.Current ||
            terminal.AccountingComplete != (terminal.UnresolvedFundingEventCount == 0 &&
                !terminal.HasUnobservedExposure && terminal.UnmatchedEndOrderIds.Count == 0) ||
            terminal.UnresolvedFundingEventCount != audits!.Sum(a => a.UnresolvedEventCount) ||
            terminal.LastSourceObservationUtc > terminal.AccountingEndUtc ||
            terminal.LastAcceptedQuoteUtc > terminal.LastSourceObservationUtc)
            Fail("Explicit terminal accounting is missing, conflicting, or altered.");

        // Cancelled ids must be distinct and match the disposition order exactly. Cancelled orders
        // must have released their reservation and have a positive unfilled quantity. Pending
        // fills are allowed only in incomplete accounting; they must keep their reservation and a
        // positive remaining quantity, and have no unfilled quantity.
        if (terminal.CancelledOrderIds.Distinct().Count() != terminal.CancelledOrderIds.Count ||
            !terminal.CancelledOrderIds.SequenceEqual(terminal.OrderDispositions.Select(d => d.OrderId)) ||
            terminal.OrderDispositions.Any(d =>
                d.OrderId <= 0 || d.Status is not (TerminalOrderStatus.PendingFill or TerminalOrderStatus.Cancelled) ||
                (d.Status == TerminalOrderStatus.Cancelled && (d.ReservationReleased != true || d.UnfilledQuantity <= 0)) ||
                (d.Status == TerminalOrderStatus.PendingFill && (terminal.AccountingComplete || d.UnfilledQuantity != null ||
                    d.ReservationReleased != false || d.RemainingQuantity <= 0))))
            Fail("Explicit terminal accounting is missing, conflicting, or altered.");

        // A policy that marks positions open cannot also report legacy forced closures.
        if (policy.MarksOpen && terminal.LegacyForcedClosures.Count != 0)
            Fail("Explicit terminal accounting is missing, conflicting, or altered.");

        foreach (var position in terminal.OpenPositions)
        {
            // The expected age is the seconds from the quote to AccountingEndUtc, or null without
            // a quote. For example, a quote 90 s before the end gives 90.
            decimal? expectedQuoteAge = position.QuoteUtc is { } quoteUtc
                ? (decimal)(terminal.AccountingEndUtc - quoteUtc).TotalSeconds
                : null;
            // Longs are marked on the bid and shorts on the ask. Valuation is available only with
            // a quote and a positive mark. A current position's quote must sit exactly at the
            // accounting end, and a non-current position requires HasUnobservedExposure.
            if (position.TradeId <= 0 || position.Quantity <= 0 ||
                position.EntryUtc.Kind != DateTimeKind.Utc || position.EntryUtc > terminal.CallbackUtc ||
                position.QuoteUtc is { Kind: not DateTimeKind.Utc } || position.QuoteUtc > terminal.AccountingEndUtc ||
                position.QuoteAgeSeconds != expectedQuoteAge ||
                position.Direction is not ("LONG" or "SHORT") ||
                position.MarkSide != (position.Direction == "LONG" ? "BID" : "ASK") ||
                position.MarkPrice != (position.Direction == "LONG" ? position.Bid : position.Ask) ||
                position.ValuationAvailable != (position.QuoteUtc is not null && position.MarkPrice is > 0) ||
                (position.IsCurrent && position.QuoteUtc != terminal.AccountingEndUtc) ||
                (!position.IsCurrent && !terminal.HasUnobservedExposure))
                Fail("Explicit terminal accounting is missing, conflicting, or altered.");
        }

        foreach (var closure in terminal.LegacyForcedClosures)
        {
            // Quote age follows the same rule as for open positions.
            decimal? expectedQuoteAge = closure.QuoteUtc is { } quoteUtc
                ? (decimal)(terminal.AccountingEndUtc - quoteUtc).TotalSeconds
                : null;
            // Each closure must carry the Legacy reason, close nominally at the callback time and
            // have a positive price.
            if (closure.TradeId <= 0 || closure.Reason != TerminalForcedClosureReason.Legacy ||
                closure.NominalCloseUtc != terminal.CallbackUtc || closure.ClosePrice <= 0 ||
                closure.QuoteAgeSeconds != expectedQuoteAge)
                Fail("Explicit legacy terminal accounting is altered.");
        }
    }
}
