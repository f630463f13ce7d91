/*
 * Runs backtest orders against historical event quotes and audits the end of a run.
 * ConfigureOrderExecutionQuotes clears quote state and installs a market-order validator, but only
 * in HistoricalEventQuote mode. ExecuteAtHistoricalEventTime opens a batch by storing the event
 * time, nanosecond timestamp and phase policy in zl. It then runs the supplied action, flushes
 * pending cancellations and amendments, and closes the batch. Inside a batch, each submitted
 * market order must resolve a quote from zj that passes the eligibility, timing, session, age and
 * ordinal checks; the resulting audit is kept in zk by order id. FinalizeTerminalPositions cancels
 * unfilled orders, marks positions and closures, and stores a TerminalPositionAudit in zg.
 */
using WELVORO.Core.Models;
using System.Collections.Concurrent;
using WELVORO.Engine.Native;
using WELVORO.Engine.Execution;
using WELVORO.Data;
using WELVORO.Data.Loading;
using WELVORO.Optimization;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Resets per-run tracking state before a fresh run.
    /// </summary>
    private void ResetRuntimeState()
    {
        // Every collection and flag is cleared so a new run starts empty; zg is refilled by
        // FinalizeTerminalPositions.
        za.Clear();
        zb.Clear();
        zc.Clear();
        zd.Clear();
        zf = ze = 0;
        zg = null;
        zh = false;
    }

    /// <summary>
    /// The null-conditional chain compares null to the enum when xp or its HistoricalQuoteExecution
    /// is missing, so the property is then false.
    /// </summary>
    private bool HistoricalEventQuotesEnabled =>
        xp?.HistoricalQuoteExecution?.Mode == HistoricalQuoteExecutionMode.HistoricalEventQuote;

    /// <summary>
    /// When true, a quote lookup that fails softly turns into a rejection message instead of an
    /// exception.
    /// </summary>
    private bool HistoricalEventRejectsOrders =>
        xp?.HistoricalQuoteExecution?.MissingQuotePolicy == HistoricalQuoteMissingQuotePolicy.RejectPartySubmission;

    private void ConfigureOrderExecutionQuotes(BacktestConfig config)
    {
        zj.Clear();
        zk.Clear();
        zl = null;
        wj.EndHistoricalEventExecutionQuote();
        zm = false;
        zn = null;
        zo = -1;
        // The mode is read from the config argument, not from xp; in any other mode the validator
        // is null.
        wj.HistoricalEventMarketOrderValidator = config.HistoricalQuoteExecution?.Mode
            == HistoricalQuoteExecutionMode.HistoricalEventQuote
                ? ValidateHistoricalEventMarketOrderQuote
                : null;
    }

    /// <summary>
    /// This does nothing unless event quotes are enabled. The timestamp defaults to
    /// CandleTimestampNanoseconds of the event time.
    /// </summary>
    private void BeginHistoricalEventExecution(DateTime eventTimeUtc, long? timestampNanoseconds = null, bool adjustmentBoundary = false)
    {
        if (!HistoricalEventQuotesEnabled)
            return;

        // The phase policy decides whether a quote stamped at exactly the event nanosecond is
        // accepted. AdjustmentBoundary accepts it; PublicRegularSession requires a strictly
        // earlier quote.
        zl = (
            eventTimeUtc,
            timestampNanoseconds ?? CandleTimestampNanoseconds(eventTimeUtc),
            adjustmentBoundary
                ? HistoricalQuotePhasePolicy.AdjustmentBoundary
                : HistoricalQuotePhasePolicy.PublicRegularSession
        );
    }

    private void EndHistoricalEventExecution()
    {
        zl = null;
        // Clearing zk keeps per-order quote audits from carrying over into the next batch.
        zk.Clear();
    }

    private void ExecuteAtHistoricalEventTime(Action execute)
    {
        if (!HistoricalEventQuotesEnabled)
        {
            // With event quotes disabled, the action runs with no time advance and no batch.
            execute();
            return;
        }

        // Quotes are prepared, native time advanced and the execution time set before the batch
        // opens, so orders see a view aligned to xb.
        PrepareHistoricalEventQuotes(xb);
        NativeCore.AdvanceTime(xb);
        wj.SetExecutionTime(xb);
        BeginHistoricalEventExecution(xb);
        try
        {
            execute();
            // Cancellations and amendments are flushed while the batch is still open, so they are
            // handled under the same event time.
            FlushPendingCancellations();
            FlushPendingAmendments();
        }
        finally
        {
            // The finally block closes the batch even when the action or a flush throws.
            EndHistoricalEventExecution();
        }
    }

    /// <summary>
    /// A null result accepts the order and a string rejects it. Data problems surface as
    /// InvalidDataException.
    /// </summary>
    private string? ValidateHistoricalEventMarketOrderQuote(Order submittedOrder)
    {
        var execution = zl;
        if (execution is null)
        {
            // Outside a batch, the only accepted case is when zv is null and the order was
            // submitted at the configured start date.
            if (zv is null && submittedOrder.SubmittedTime == xp.StartDate)
                return null;

            // This throw sits outside the try, so it is not recorded in zn.
            throw new InvalidDataException(
                $"Chronological market order {submittedOrder.Symbol} must execute inside its synchronized historical-event batch.");
        }

        try
        {
            var executionQuote = ResolveOrderExecutionQuote(
                submittedOrder.Symbol,
                out var problem,
                out var violation);
            // A resolved quote is recorded against the order id for the rest of the batch.
            if (executionQuote != null)
            {
                zk[submittedOrder.Id] = executionQuote;
                return null;
            }

            if (HistoricalEventRejectsOrders)
                return FinishSafetyRejection(submittedOrder.Symbol, problem);

            throw new InvalidDataException(violation);
        }
        catch (InvalidDataException exception)
        {
            // Any InvalidDataException from the lookup is kept in zn before being rethrown.
            zn = exception;
            throw;
        }
    }

    /// <summary>
    /// Soft failures return null with a problem and message, checked in order: missing or
    /// ineligible, session, age. Integrity failures throw instead: a future timestamp, a missing
    /// ordinal, or a call outside a batch.
    /// </summary>
    private ExecutionQuoteAudit? ResolveOrderExecutionQuote(
        Symbol symbol,
        out HistoricalEventQuoteProblem problem,
        out string? message)
    {
        var current = zl;
        if (current is null)
        {
            throw new InvalidOperationException(
                "Order quote lookup occurred outside a historical-event execution boundary.");
        }

        var (eventTimeUtc, eventTimestampNanoseconds, phasePolicy) = current.Value;

        if (!zj.TryGetValue(symbol, out var quote) || !quote.IsEligible)
        {
            // A failed TryGetValue leaves quote null, giving Missing. A found but ineligible quote
            // gives Ineligible.
            problem = quote is null
                ? HistoricalEventQuoteProblem.Missing
                : HistoricalEventQuoteProblem.Ineligible;
            message = $"No eligible historical event quote in view for {symbol.Ticker} at {eventTimeUtc:O}.";
            return null;
        }

        // Example: with an event at 1000 ns, a quote at 1000 ns throws under PublicRegularSession
        // but passes under AdjustmentBoundary. A quote at 1001 ns always throws.
        if (quote.SourceTimestampNanoseconds > eventTimestampNanoseconds ||
            (phasePolicy == HistoricalQuotePhasePolicy.PublicRegularSession &&
             quote.SourceTimestampNanoseconds == eventTimestampNanoseconds))
        {
            throw new InvalidDataException(
                "A historical event quote has a source timestamp after the decision timestamp.");
        }

        var session = xp.EquitySessionCalendar.GetSession(IndexUniverse.ExchangeDate(eventTimeUtc));
        // A quote is outside the session when the exchange date has no session or the quote
        // predates the session open.
        if (session is null || quote.SourceTimestampNanoseconds < CandleTimestampNanoseconds(session.OpenUtc))
        {
            problem = HistoricalEventQuoteProblem.OutsideSession;
            message = $"No configured equity session covers the historical event quote for {symbol.Ticker}.";
            return null;
        }

        var delay = eventTimestampNanoseconds - quote.SourceTimestampNanoseconds;
        // Example: a delay of 2_500_000_000 ns gives 2.5 seconds, which is stale against a limit
        // of 2. An age exactly equal to the limit passes.
        var ageSeconds = (decimal)delay / 1_000_000_000m;
        if (ageSeconds > xp.HistoricalQuoteExecution!.MaxQuoteAgeSeconds)
        {
            problem = HistoricalEventQuoteProblem.StaleQuote;
            message = $"Historical event quote for {symbol.Ticker} at {eventTimeUtc:O} is stale: quote time {quote.TimestampUtc:O}, source timestamp {quote.SourceTimestampNanoseconds}, event timestamp {eventTimestampNanoseconds}, age {ageSeconds} seconds exceeds the policy limit {xp.HistoricalQuoteExecution.MaxQuoteAgeSeconds} seconds.";
            return null;
        }

        // The ordinal must be present and non-negative with a non-blank basis. Otherwise the
        // method throws, whatever the missing-quote policy.
        if (quote.SourceRecordOrdinal is not { } ordinal || ordinal < 0 ||
            string.IsNullOrWhiteSpace(quote.SourceOrdinalBasis))
        {
            throw new InvalidDataException(
                "Historical event quote has no source record ordinal. Regenerate from source order-book updates or choose an explicit regular-session quote policy.");
        }

        problem = HistoricalEventQuoteProblem.None;
        message = null;
        return new ExecutionQuoteAudit
        {
            SourceIdentity = quote.SourceIdentity ?? xp.ExecutionQuoteSource.ProvenanceIdentity,
            SourceTimestampNanoseconds = quote.SourceTimestampNanoseconds,
            QuoteTimeUtc = quote.TimestampUtc,
            Bid = quote.Bid,
            Ask = quote.Ask,
            BidSize = quote.BidSize,
            AskSize = quote.AskSize,
            EligibilityPolicy = zr!.EligibilityPolicy,
            QuoteAgeSeconds = ageSeconds,
            EventTimestampNanoseconds = eventTimestampNanoseconds,
            EventTimeUtc = eventTimeUtc,
            PhasePolicy = phasePolicy,
            QuoteOrdinal = quote.SourceRecordOrdinal,
            QuoteOrdinalBasis = quote.SourceOrdinalBasis
        };
    }

    private void FinalizeTerminalPositions(
        BacktestConfig config,
        DateTime accountingEndUtc,
        IReadOnlyList<OrderManager.SwapPositionSnapshot> legacySnapshots)
    {
        var handling = config.TerminalPositionHandling;
        var dispositions = new List<TerminalOrderDisposition>();
        // ToArray snapshots the New and Partial orders before cancelling, since cancellation
        // changes their status.
        var unfilledOrders = wj.AllOrders
            .Where(order => order.Status is OrderStatus.New or OrderStatus.Partial)
            .ToArray();
        for (var index = 0; index < unfilledOrders.Length; index++)
        {
            var order = unfilledOrders[index];
            var statusBefore = order.Status.ToString();
            // A single cancellation failure aborts the whole finalization.
            if (!wj.CancelOrder(order.Id, accountingEndUtc))
            {
                throw new InvalidDataException(
                    "Unfilled ONP order could not be cancelled during exact terminal-day finalization.");
            }

            dispositions.Add(new TerminalOrderDisposition
            {
                OrderId = order.Id,
                SubmittedUtc = order.SubmittedTime,
                StatusBeforeFinalization = statusBefore,
                StatusAfterFinalization = OrderStatus.Cancelled.ToString(),
                Reason = "Unfilled order cancelled during exact terminal-day lifecycle finalization."
            });
        }

        var openMarks = wj.GetOpenSwapPositions()
            .Select(position => ResolvePositionTerminalMark(position, accountingEndUtc))
            .ToArray();
        var forcedClosures = new List<TerminalForcedClosure>();
        foreach (var snapshot in legacySnapshots)
        {
            // Single throws unless exactly one trade matches the snapshot id.
            var trade = wj.AllTrades.Single(candidate => candidate.Id == snapshot.TradeId);
            // Only snapshots whose trade is now closed become forced closures; trades still open
            // are skipped.
            if (trade.IsOpen)
                continue;

            var mark = ResolvePositionTerminalMark(snapshot, accountingEndUtc);
            forcedClosures.Add(new TerminalForcedClosure
            {
                TradeId = trade.Id,
                NominalCloseUtc = trade.ExitTime!.Value,
                ClosePrice = trade.ExitPrice!.Value,
                QuoteUtc = mark.QuoteUtc,
                QuoteAgeSeconds = mark.QuoteAgeSeconds,
                Reason = "Backward-compatible end-of-backtest forced close."
            });
        }

        // Each pending event in every zc list counts as unresolved.
        var unresolvedFundingEvents = zc.Values.Sum(static events => events.Count);
        var unobservedMarks = openMarks.Any(static mark => mark.UnobservedExposure)
            || forcedClosures.Any(static closure => closure.UnobservedExposure);
        // Material issues in aak also count as unobserved exposure, even when every mark was
        // observed.
        var hasUnobservedExposure = unobservedMarks
            || aak.Values.Any(static issue => issue.IsMaterial);
        // Policy falls back to Legacy. DefaultIfEmpty makes the Max calls return the element
        // type's default when aak is empty. AccountingComplete requires zero unresolved funding
        // events and no unobserved exposure.
        zg = new TerminalPositionAudit
        {
            Policy = handling ?? TerminalPositionHandling.Legacy,
            RequestedStartUtc = config.StartDate,
            RequestedEndUtc = config.EndDate,
            AccountingEndUtc = accountingEndUtc,
            CallbackUtc = accountingEndUtc,
            LastSourceObservationUtc = aak.Values
                .Select(static issue => issue.LastObservationUtc)
                .DefaultIfEmpty()
                .Max(),
            LastAcceptedQuoteUtc = aak.Values
                .Select(static issue => issue.LastAcceptedQuoteUtc)
                .DefaultIfEmpty()
                .Max(),
            AccountingComplete = unresolvedFundingEvents == 0 && !hasUnobservedExposure,
            HasUnobservedExposure = hasUnobservedExposure,
            UnresolvedFundingEventCount = unresolvedFundingEvents,
            OpenPositions = openMarks,
            LegacyForcedClosures = forcedClosures,
            OrderDispositions = dispositions,
            CancelledOrderIds = dispositions.Select(static disposition => disposition.OrderId).ToArray(),
            UnmatchedEndOrderIds = handling?.MarksOpen == true
                ? []
                : unfilledOrders.Select(static order => order.Id).ToArray()
        };
        // Each unresolved funding count and each unobserved mark adds a message to xn.
        if (unresolvedFundingEvents != 0)
            xn.Add($"Account callback finished with {unresolvedFundingEvents} unresolved retrospective swap-funding event(s).");
        if (unobservedMarks)
        {
            xn.Add(
                "Terminal-position adjustment due to researched source data coverage boundaries - no related alerts triggered.");
        }
    }
}
