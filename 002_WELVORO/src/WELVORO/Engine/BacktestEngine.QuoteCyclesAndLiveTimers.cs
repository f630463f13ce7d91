/*
 * Drives the engine's clock and order handling from historical bid/ask quotes and from wall-clock
 * timers. An executable quote moves the shared time field xb, the native core and the execution
 * component forward. It then runs protection and pending orders, plus new market orders when event
 * quotes are off, at that quote's mid, bid and ask. Non-executable quotes only update counters.
 * Bars are marked from the last eligible quote when one is kept, otherwise from their own open and
 * close. Helpers find the earliest order expiration in a cycle and detect session changes, and the
 * live-timer path fires due timers and daily rules up to a requested UTC time.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

/// <summary>
/// Core backtesting engine. Loads data, drives the algorithm through each bar,
/// and fills orders.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// A continuity-only quote never moves the clock or fills orders. An ineligible one still drops
    /// the symbol's current quote, so later bar marks for it count as stale.
    /// </summary>
    private void A(HistoricalExecutionQuote quote, string sourceIdentity, bool executable)
    {
        if (HistoricalEventQuotesEnabled)
        {
            zj[quote.Symbol] = quote;
        }

        A(quote);

        if (!executable)
        {
            zr = zr with { ContinuityOnlyObservations = zr.ContinuityOnlyObservations + 1 };
            if (!quote.IsEligible)
            {
                zs.Remove(quote.Symbol);
                wj.InvalidateHistoricalExecutionQuote(quote.Symbol);
                zr = zr with { ContinuityOnlyInvalidations = zr.ContinuityOnlyInvalidations + 1 };
            }
            return;
        }

        DateTime timestamp = quote.TimestampUtc;
        xb = timestamp;
        NativeCore.AdvanceTime(timestamp);
        wj.SetExecutionTime(timestamp);
        // The snapshot is taken before expiry and fill processing. Pending processing therefore
        // receives the non-market orders that existed when this quote arrived.
        IReadOnlySet<long>? pendingOrderIds = HistoricalEventQuotesEnabled
            ? wj.SnapshotPendingNonMarketOrderIds(quote.Symbol)
            : null;
        wj.ExpireOrdersThrough(quote.Symbol, timestamp);

        zr = zr with { ProcessedQuotes = zr.ProcessedQuotes + 1 };
        // At this point the clock has already advanced and expired orders are gone, but an
        // ineligible quote triggers no fills.
        if (!quote.IsEligible)
        {
            zs.Remove(quote.Symbol);
            wj.InvalidateHistoricalExecutionQuote(quote.Symbol);
            zr = zr with { InvalidatedQuotes = zr.InvalidatedQuotes + 1 };
            return;
        }

        zr = zr with { EligibleQuotes = zr.EligibleQuotes + 1 };
        // zs holds the symbol's current eligible quote and is cleared on invalidation. zt keeps
        // the last eligible quote for marking bars.
        zs[quote.Symbol] = quote;
        zt[quote.Symbol] = quote;

        // For example, bid 100.10 and ask 100.20 give a mid of 100.15.
        decimal mid = (quote.Bid + quote.Ask) / 2m;
        NativeCore.UpdateTickPrice(B(quote.Symbol), mid, quote.Bid, quote.Ask);
        wj.ObserveResolvedExecutionPrices(quote.Symbol, timestamp, quote.Bid, quote.Ask);
        wj.BeginHistoricalExecutionQuote(quote.Symbol, new ExecutionQuoteAudit
        {
            SourceIdentity = quote.SourceIdentity ?? sourceIdentity,
            SourceTimestampNanoseconds = quote.SourceTimestampNanoseconds,
            QuoteTimeUtc = timestamp,
            Bid = quote.Bid,
            Ask = quote.Ask,
            BidSize = quote.BidSize,
            AskSize = quote.AskSize,
            EligibilityPolicy = zr.EligibilityPolicy,
            QuoteAgeSeconds = 0m,
            QuoteOrdinal = HistoricalEventQuotesEnabled ? quote.SourceRecordOrdinal : null,
            QuoteOrdinalBasis = HistoricalEventQuotesEnabled ? quote.SourceOrdinalBasis : null,
            PhasePolicy = HistoricalEventQuotesEnabled ? SourceTimedPhaseBarrier.CurrentPolicy() : null
        });
        A(timestamp, quote.SourceTimestampNanoseconds, true);
        // The finally block closes the execution quote begun above even if order processing
        // throws.
        try
        {
            wj.ProcessProtectionOrdersAtTick(quote.Symbol, timestamp, mid, quote.Bid, quote.Ask);
            wj.ProcessPendingOrdersAtTick(quote.Symbol, timestamp, mid, quote.Bid, quote.Ask, pendingOrderIds);
            if (!HistoricalEventQuotesEnabled)
            {
                wj.ProcessNewMarketOrdersAtTick(quote.Symbol, timestamp, mid, quote.Bid, quote.Ask);
            }

            if (wj.HasOpenTrades(quote.Symbol))
            {
                wj.UpdateOpenTrades(quote.Symbol, mid, quote.Bid, quote.Ask);
            }
        }
        finally
        {
            wj.EndHistoricalExecutionQuote();
        }
        G();
        f();
        D();
    }

    private void A(Bar bar, DateTime time)
    {
        if (zt.TryGetValue(bar.Symbol, out var quote))
        {
            // Age is measured from the quote to the bar time. A quote at 09:30:00 against a bar at
            // 09:30:02.5 gives 2.5 seconds. The mark counts as stale when that exceeds the
            // configured maximum or the symbol has no current eligible quote.
            var age = time - quote.TimestampUtc;
            decimal ageSeconds = (decimal)age.Ticks / TimeSpan.TicksPerSecond;
            zr = zr with
            {
                MaximumMarkQuoteAgeSeconds = Math.Max(zr.MaximumMarkQuoteAgeSeconds, ageSeconds),
                StaleMarkObservations = zr.StaleMarkObservations + (
                    ageSeconds <= xp.HistoricalQuoteExecution.MaxQuoteAgeSeconds &&
                    zs.ContainsKey(bar.Symbol) ? 0 : 1)
            };
            A(bar, B(bar.Symbol), time, (quote.Bid + quote.Ask) / 2m, (quote.Bid, quote.Ask));
            return;
        }

        // Without any kept quote, the bar's own open and close feed the native state.
        NativeCore.ApplyBarState(time, B(bar.Symbol), bar.Open, bar.Close, 1);
    }

    private void A(P cycle, DateTime time)
    {
        // Cycle time never runs backward: an earlier time is clamped to the current clock.
        if (time < xb)
        {
            time = xb;
        }

        G(time);
        xb = time;

        NativeCore.AdvanceTime(time);
        wj.SetExecutionTime(time);
        A(time, null, false);
        SymbolConfig[] symbols = cycle.OrderedSymbols;
        for (int index = 0; index < symbols.Length; index++)
        {
            SymbolConfig symbol = symbols[index];
            wj.ExpireOrdersThrough(symbol.Symbol, time);
        }

        G();
        f();
    }

    /// <summary>
    /// Returns the earliest expiration among pending orders on this cycle's symbols, or null if
    /// none. It skips orders without an expiration and market-on-close orders already triggered.
    /// The result is cached until either the order state version or the cycle version changes.
    /// </summary>
    private DateTime? A(P cycle)
    {
        if (zy is { } cached &&
            cached.Item1 == wj.OrderStateVersion &&
            cached.Item2 == cycle.Version)
        {
            return cached.Item3;
        }

        DateTime? next = null;
        foreach (var order in wj.PendingOrders)
        {
            if (order.ExpirationTime is not { } expiration)
            {
                continue;
            }
            if (order.Type == OrderType.MarketOnClose && order.TriggeredTime.HasValue)
            {
                continue;
            }
            if (!cycle.Cursors.ContainsKey(order.Symbol))
            {
                continue;
            }
            if (next is not { } current || expiration < current)
            {
                next = expiration;
            }
        }
        zy = (wj.OrderStateVersion, cycle.Version, next);
        return next;
    }

    /// <summary>
    /// Reports whether the equity calendar, or any cycle symbol's market schedule, gives a
    /// different open state at start than at the last tick before end.
    /// </summary>
    private bool A(P cycle, DateTime start, DateTime end)
    {
        // End is treated as exclusive. With a close at 16:00, an interval from 15:59 to 16:01
        // compares open against closed and returns true.
        DateTime last = end.AddTicks(-1);
        if (xp.EquitySessionCalendar.IsOpen(start) != xp.EquitySessionCalendar.IsOpen(last))
        {
            return true;
        }

        // With no per-symbol schedules, only the equity calendar decides.
        if (xl.Count == 0)
        {
            return false;
        }

        SymbolConfig[] symbols = cycle.OrderedSymbols;
        for (int index = 0; index < symbols.Length; index++)
        {
            SymbolConfig symbol = symbols[index];
            if (xl.TryGetValue(symbol.Symbol, out MarketSchedule? schedule) &&
                schedule.IsMarketOpen(symbol.Symbol.Ticker, start) != schedule.IsMarketOpen(symbol.Symbol.Ticker, last))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Native wall-clock work owned by this host engine, or null when no time rule is configured.
    /// </summary>
    public DateTime? NextLiveTimerUtc
    {
        get
        {
            C();
            return g();
        }
    }

    /// <summary>
    /// The result is the earliest fire time among running timers and daily rules, or null when xd
    /// and aag are both set.
    /// </summary>
    private DateTime? g()
    {
        if (xd && aag)
        {
            return null;
        }

        DateTime? next = null;
        foreach (var timer in wx)
        {
            if (!timer.IsRunning)
            {
                continue;
            }
            if (next is not { } current || timer.NextFireUtc < current)
            {
                next = timer.NextFireUtc;
            }
        }
        foreach (var rule in ww)
        {
            DateTime now = A(xb, xg);
            DateTime day = now.Date;
            DateTime due = day.Add(rule.TimeOfDay);
            // A rule fires later today unless it already fired today or its time has passed. For
            // example, at 10:00 a 09:00 rule is next due at 09:00 tomorrow.
            if (day <= rule.LastFiredDate || due < A(xb, xg))
            {
                due = day.AddDays(1d).Add(rule.TimeOfDay);
            }
            if (next is not { } current || due < current)
            {
                next = due;
            }
        }
        return next;
    }

    /// <summary>
    /// Requires a UTC time not earlier than the current clock. Work is fired in order of due time.
    /// If the number of symbols changes, it returns false with the clock left at that due time
    /// instead of throughUtc.
    /// </summary>
    public bool AdvanceLiveTimersThrough(DateTime throughUtc)
    {
        C();
        if (throughUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(BacktestEngine.B(17148), BacktestEngine.B(17205));
        }

        if (throughUtc < xb)
        {
            throw new ArgumentException(BacktestEngine.B(17148), BacktestEngine.B(17205));
        }

        // The next due time is recomputed on every pass because firing changes timer and rule
        // state.
        while (g() is { } due && due <= throughUtc)
        {
            int symbolCount = xp.Symbols.Count;
            xb = due;
            NativeCore.AdvanceTime(due);
            if (c(due))
            {
                xe?.OnWarmupComplete();
            }

            d(due);
            D(due);
            E(due);
            // The clock is reset to the due time after the callbacks run.
            xb = due;
            NativeCore.AdvanceTime(due);
            if (xp.Symbols.Count != symbolCount)
            {
                return false;
            }
        }

        xb = throughUtc;

        NativeCore.AdvanceTime(throughUtc);
        return true;
    }

    /// <summary>
    /// Counts the leading bars whose EndTime is at or before time, stopping at the first later bar.
    /// For end times 9:31, 9:32 and 9:33 with time 9:32, the count is 2.
    /// </summary>
    private static int A(IReadOnlyList<Bar> bars, DateTime time)
    {
        int count = 0;
        while (count < bars.Count && bars[count].EndTime <= time)
        {
            count++;
        }
        return count;
    }
}
