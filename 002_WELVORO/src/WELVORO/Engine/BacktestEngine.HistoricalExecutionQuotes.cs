/*
 * Settles pending market orders against historical execution quotes during a backtest, and keeps
 * the latest quote for each symbol. ApplyHistoricalEventQuotes captures a quote for each pending
 * market order. Orders without a quote either stop the run or are rejected and counted through
 * RecordMarketOrderRejection, and the rest are filled symbol by symbol.
 * ProcessHistoricalExecutionQuotes resolves one quote per configured symbol from a list of
 * candidate ordinal origins and stores it with AcceptHistoricalExecutionQuote. Settlement and
 * rejection both need the tuple in zl to hold a value, and the remaining helpers check source
 * ordinals, convert timestamps and test session hours.
 */
#pragma warning disable CA2016

using System.Runtime.CompilerServices;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

/// <summary>
/// Backtest execution loop and tick processing infrastructure.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Counts one rejected market order by problem kind and returns the rejection message. Only the
    /// slot of the zl tuple is used, and it appears in the message.
    /// </summary>
    private string RecordMarketOrderRejection(
        Symbol symbol,
        HistoricalEventQuoteProblem problem)
    {
        (DateTime Slot, long Ordinal, string Outcome)? basis = zl;
        if (basis is not (var slot, _, _))
            throw new InvalidOperationException(
                "A rejected historical event market order requires terminal quote-source evidence.");

        // A missing audit starts from a fresh default record, so the first rejection counts from
        // there.
        HistoricalQuoteRejectionAudit before =
            zr.MarketOrderRejections ?? new();
        // An unknown problem kind throws here, before zr is reassigned, so a failed call leaves
        // the counters unchanged.
        HistoricalQuoteRejectionAudit counted = problem switch
        {
            HistoricalEventQuoteProblem.MissingQuote =>
                before with { MissingQuote = before.MissingQuote + 1 },
            HistoricalEventQuoteProblem.InvalidQuote =>
                before with { InvalidQuote = before.InvalidQuote + 1 },
            HistoricalEventQuoteProblem.StaleQuote =>
                before with { StaleQuote = before.StaleQuote + 1 },
            HistoricalEventQuoteProblem.OutsideSession =>
                before with { OutsideSession = before.OutsideSession + 1 },
            _ => throw new InvalidOperationException(
                "Historical quote problem has no canonical native audit event."),
        };
        // Total is raised together with the per-kind counter, so it stays the sum of every counted
        // rejection.
        zr = zr with
        {
            MarketOrderRejections = counted with { Total = counted.Total + 1 },
        };

        string ticker = symbol.Ticker;
        // OutsideSession has no arm of its own and takes the default session message.
        return problem switch
        {
            HistoricalEventQuoteProblem.MissingQuote =>
                $"Market order for {ticker} rejected: no historical execution quote at {slot:O}.",
            HistoricalEventQuoteProblem.InvalidQuote =>
                $"Market order for {ticker} rejected: invalid historical execution quote at {slot:O}.",
            HistoricalEventQuoteProblem.StaleQuote =>
                $"Market order for {ticker} rejected: historical execution quote at {slot:O} is older than {(decimal)xp.HistoricalQuoteExecution.MaxQuoteAgeSeconds} seconds.",
            _ =>
                $"Market order for {ticker} rejected: historical execution quote at {slot:O} is outside the market session.",
        };
    }

    /// <summary>
    /// Fills new market orders at the current event time using captured quotes. Passes repeat until
    /// zo matches the order state version or no market orders remain pending.
    /// </summary>
    private void ApplyHistoricalEventQuotes()
    {
        // The method does nothing when the feature is off or xh is set. A stored source error in
        // zn is rethrown as the inner exception rather than skipped.
        if (!HistoricalEventQuotesEnabled) return;
        if (xh) return;
        if (zn is { } invalidSource)
            throw new InvalidDataException(
                "Historical event-level execution quotes are invalid.",
                invalidSource);

        (DateTime When, long Sequence, string Outcome)? basis = zl;
        if (basis is not (var tickTime, _, _))
            throw new InvalidOperationException(
                "Historical event execution quotes require a terminal quote-source basis.");

        // The number of passes is capped at 1024. Running past the cap falls through to the throw
        // at the end instead of looping forever.
        for (int passes = 0; passes < 1024; passes++)
        {
            if (zo == wj.OrderStateVersion)
                return;

            // The pending orders are copied into an array first, because rejecting or filling
            // orders later in the pass changes wj.PendingOrders.
            Order[] marketOrders = [.. wj.PendingOrders
                .Where(static order => order.Type == OrderType.Market)];
            if (marketOrders.Length == 0)
            {
                zo = wj.OrderStateVersion;
                return;
            }

            List<Order> quotedOrders = new(marketOrders.Length);
            foreach (Order order in marketOrders)
            {
                // Every market order must have been submitted at this exact event time. An order
                // from an earlier time cannot be filled at this quote.
                if (order.SubmittedTime != tickTime)
                    throw new InvalidDataException(
                        $"Market order {order.Id} submitted at {order.SubmittedTime:O} cannot take the historical event quote at {tickTime:O}.");

                // A quote already cached in zk for this order is reused, so it is captured only
                // once per pass.
                if (!zk.ContainsKey(order.Id))
                {
                    ExecutionQuoteAudit? submissionQuote = CaptureSubmissionExecutionQuote(
                        order.Symbol,
                        out HistoricalEventQuoteProblem problem,
                        out string rejection);
                    if (submissionQuote is null)
                    {
                        // When rejection is disabled, a missing quote stops the run with the
                        // rejection text. The pending check below avoids rejecting an order that
                        // has already left the book.
                        if (!HistoricalEventRejectsOrders)
                            throw new InvalidDataException(rejection);
                        if (wj.PendingOrders.Any(pending => pending.Id == order.Id))
                            wj.RejectHistoricalEventMarketOrder(
                                order.Id,
                                RecordMarketOrderRejection(order.Symbol, problem),
                                tickTime);
                        continue;
                    }
                    zk[order.Id] = submissionQuote;
                }
                quotedOrders.Add(order);
            }

            // Symbols are handled in ordinal ticker order, so fill order does not depend on
            // culture settings or on the order the orders were submitted in.
            foreach (Symbol symbol in quotedOrders
                         .Select(static order => order.Symbol)
                         .Distinct()
                         .OrderBy(static symbol => symbol.Ticker, StringComparer.Ordinal))
            {
                // The quote of the first order for this symbol is used for every order on it. Mid
                // is (bid + ask) / 2, so bid 100.00 and ask 100.02 give 100.01.
                ExecutionQuoteAudit quote = zk[
                    quotedOrders.First(order => order.Symbol == symbol).Id];
                NativeCore.UpdateTickPrice(
                    ToNativeSymbol(symbol),
                    (quote.Bid + quote.Ask) / 2m,
                    quote.Bid,
                    quote.Ask);
                wj.BeginHistoricalEventExecutionQuote(symbol, quote);
                try
                {
                    wj.ProcessNewMarketOrdersAtTick(
                        symbol,
                        tickTime,
                        (quote.Bid + quote.Ask) / 2m,
                        quote.Bid,
                        quote.Ask);
                }
                finally
                {
                    // Runs in finally, so the quote bracket opened by the Begin call is closed
                    // even if processing throws.
                    wj.EndHistoricalEventExecutionQuote();
                }
            }

            for (int index = 0; index < marketOrders.Length; index++)
            {
                Order order = marketOrders[index];
                // Cached quotes are dropped for every market order in the pass, including rejected
                // ones, so a later pass captures fresh quotes.
                _ = zk.Remove(order.Id);
            }
        }

        throw new InvalidDataException(
            "Historical event quote settlement did not reach its fixed terminal point.");
    }

    /// <summary>
    /// Resolves symbols one at a time, awaiting each in turn, with no progress callback and no
    /// event sequence position. A null result leaves that symbol's stored quotes unchanged.
    /// </summary>
    private async Task ProcessHistoricalExecutionQuotes(
        IHistoricalExecutionQuoteSource quoteSource,
        IEnumerable<SymbolConfig> symbols,
        DateTime clock,
        CancellationToken ct)
    {
        foreach (SymbolConfig symbol in symbols)
        {
            HistoricalExecutionQuote? quote = await ResolveConsumableHistoricalExecutionQuoteAsync(
                symbol,
                quoteSource,
                clock,
                ct,
                null);
            AcceptHistoricalExecutionQuote(symbol.Symbol, quote);
        }
    }

    /// <summary>
    /// zj takes every non-null quote. zs and zt take only eligible quotes, so they keep the last
    /// eligible quote when an ineligible one arrives.
    /// </summary>
    private void AcceptHistoricalExecutionQuote(Symbol symbol, HistoricalExecutionQuote? latest)
    {
        if (latest is null)
            return;

        zj[symbol] = latest;
        if (latest.IsEligible)
        {
            zs[symbol] = latest;
            zt[symbol] = latest;
        }
    }

    /// <summary>
    /// Builds candidate ordinal origins for the source's latest slot and hands them to the overload
    /// that takes an array.
    /// </summary>
    private async Task<HistoricalExecutionQuote?> ResolveConsumableHistoricalExecutionQuoteAsync(
        SymbolConfig symbol,
        IHistoricalExecutionQuoteSource quoteSource,
        DateTime clock,
        CancellationToken ct,
        Action<DateTime, DateTime>? progress,
        long? tickSequencePosition = null)
    {
        DateTime sampleClock = (await quoteSource.GetAvailableThroughAsync(symbol, ct))
            .AlignToCandleInterval(symbol.Timeframe);
        DateTime exclusiveUpperBound = clock.AlignToCandleInterval(symbol.Timeframe);
        // Only slots strictly before the clock's aligned slot are resolved. A source that has
        // already reached that slot yields null.
        if (sampleClock >= exclusiveUpperBound)
            return null;

        var origins = new List<(DateTime SlotTime, long RecordOrdinal, string OrdinalBasis)>();
        DateTime? origin = symbol
            .HistoricalExecutionQuoteOrigin?
            .AlignToCandleInterval(symbol.Timeframe);
        if (origin is { } checkpoint)
        {
            // A timeframe other than M1, M5 or H1 maps to zero and is rejected. For example, an M5
            // checkpoint at 09:30 with a sample at 09:45 differs by three whole intervals and
            // passes.
            long ticksPerInterval = symbol.Timeframe switch
            {
                CandleInterval.M1 => TimeSpan.TicksPerMinute,
                CandleInterval.M5 => TimeSpan.TicksPerMinute * 5,
                CandleInterval.H1 => TimeSpan.TicksPerHour,
                _ => 0,
            };
            if (ticksPerInterval == 0 ||
                (sampleClock.Ticks - checkpoint.Ticks) % ticksPerInterval != 0)
                throw new InvalidOperationException(
                    "Historical quote checkpoint does not align to the source slot boundary.");
        }

        // Origins are tried in list order: the clock-tick ordinal, then the optional event
        // sequence, then the candle open time in milliseconds times ten.
        origins.Add((
            sampleClock,
            SimClock.Ticks * 100,
            "C# backtest execution-quote time clock"));

        if (tickSequencePosition.HasValue)
        {
            origins.Add((
                sampleClock,
                tickSequencePosition.Value,
                sampleClock == clock
                    ? "C# backtest event sequence"
                    : "C# backtest event sequence at stale source slot"));
        }
        origins.Add((
            sampleClock,
            SimClock.ToUnixTimeMilliseconds() * 10,
            sampleClock == clock
                ? "C# backtest candle open-time sequence"
                : "C# backtest candle open-time sequence at stale source slot"));

        return await ResolveConsumableHistoricalExecutionQuoteAsync(
            symbol,
            quoteSource,
            clock,
            ct,
            progress,
            origins.ToArray());
    }

    /// <summary>
    /// The ordinal and its basis must be both present or both absent, and a whitespace-only basis
    /// counts as absent. A supplied ordinal must be non-negative and is returned unchanged, while a
    /// missing pair is filled from the given ordinal and slot.
    /// </summary>
    private static HistoricalExecutionQuote NormalizeSourceOrdinalEvidence(
        HistoricalExecutionQuote quote,
        long recordOrdinal,
        DateTime origin,
        DateTime stepClock)
    {
        bool provideOrdinal = quote.SourceRecordOrdinal is null;
        bool provideBasis = string.IsNullOrWhiteSpace(quote.SourceOrdinalBasis);
        if (provideOrdinal != provideBasis)
            throw new InvalidDataException("Historical source ordinal evidence is incomplete.");
        if (!provideOrdinal)
        {
            if (quote.SourceRecordOrdinal!.Value < 0)
                throw new InvalidDataException("Historical quote source ordinal is negative.");
            return quote;
        }
        return quote with
        {
            SourceRecordOrdinal = recordOrdinal,
            SourceOrdinalBasis =
                $"C# backtest source sequence from {origin:O}/slot {stepClock:O}",
        };
    }

    /// <summary>
    /// Multiplies the 100 ns ticks since the Unix epoch by 100, so one second after the epoch gives
    /// 1,000,000,000. The checked context makes overflow throw.
    /// </summary>
    private static long ToMicrosecondBacktestTimestamp(DateTime value) =>
        checked((value.Ticks - DateTime.UnixEpoch.Ticks) * 100L);

    /// <summary>
    /// The reverse conversion divides by 100, dropping any remainder. The F specifiers trim
    /// trailing zero fractional digits.
    /// </summary>
    private static string ToMicrosecondBacktestTimestamp(long value) =>
        DateTime.UnixEpoch.AddTicks(value / 100L).ToString(
            "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The session calendar must be open. A symbol with a schedule in xl must also be open by that
    /// schedule, while a symbol without one relies on the calendar alone.
    /// </summary>
    private bool IsConfiguredMarketOpen(Symbol symbol, DateTime dateTime) =>
        xp.EquitySessionCalendar.IsOpen(dateTime) &&
        (!xl.TryGetValue(symbol, out MarketSchedule schedule) ||
         schedule.IsMarketOpen(symbol.Ticker, dateTime));

}
