/*
 * Audits historical quote coverage during a backtest and loads execution quotes. When zq has a
 * value, ShouldLiquidateHistoricalQuotes opens an entry in zp for each symbol with open trades or
 * pending orders, holding a start time, the session close and an optional expiration bound. Quote
 * loading and RecordOpenTradeAudit move the entry's last-update time forward. CheckPendingOrders
 * measures the gap from that time and throws when it exceeds zq, and drops entries that are past
 * their bound. CollectDataAudits gathers window audits from the distinct quote sources.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    internal bool HistoricalQuoteValuationCache
    {
        get => zw;
        set => zw = value;
    }

    /// <summary>
    /// Returns whether the symbol still needs quote-gap auditing, and a false result clears its
    /// entry. The first call for a symbol starts the entry at nowUtc, ends it at that exchange
    /// date's session close, and keeps the given reason.
    /// </summary>
    private bool ShouldLiquidateHistoricalQuotes(Symbol symbol, DateTime nowUtc, string reason)
    {
        if (!zq.HasValue)
            return false;

        if (!wj.HasPendingOrders(symbol) && !wj.HasOpenTrades(symbol))
        {
            zp.Remove(symbol);
            return false;
        }

        if (!HasHistoricalQuoteCoverage(symbol, nowUtc))
        {
            zp.Remove(symbol);
            return false;
        }

        if (!zp.TryGetValue(symbol, out var control))
        {
            var session = xp.EquitySessionCalendar.GetSession(IndexUniverse.ExchangeDate(nowUtc));
            zp[symbol] = control = new(ToUnixNanoseconds(nowUtc), ToUnixNanoseconds(session.CloseUtc), reason);
        }

        // Reset on each call so a stale expiration bound from an earlier call does not survive.
        // When there are open trades it stays unset, so auditing runs to session close.
        control.PendingCheckTimeNanoseconds = null;
        if (wj.HasOpenTrades(symbol))
            return true;

        // MinValue marks that no expiration has been seen yet, and null means some order has no
        // bound. Example: orders expiring 10:30 and 11:00 give a check time of 11:00, but adding
        // an order with no expiration gives none.
        DateTime? expirationTime = DateTime.MinValue;
        foreach (var pendingOrder in wj.PendingOrders.Where(order => order.Symbol == symbol))
        {
            if (!pendingOrder.ExpirationTime.HasValue)
            {
                expirationTime = null;
                break;
            }

            // A stop-limit order that has already triggered counts as unbounded even if it carries
            // an expiration.
            if (pendingOrder.Type == OrderType.StopLimit && pendingOrder.TriggeredTime.HasValue)
            {
                expirationTime = null;
                break;
            }

            if (pendingOrder.ExpirationTime > expirationTime)
                expirationTime = pendingOrder.ExpirationTime;
        }

        // If no matching order was seen, the MinValue sentinel remains and no bound is set.
        if (expirationTime.HasValue && expirationTime != DateTime.MinValue)
            control.PendingCheckTimeNanoseconds = ToUnixNanoseconds(expirationTime.Value);

        return true;
    }

    private void CheckPendingOrders(DateTime nowUtc)
        => CheckPendingOrders(ToUnixNanoseconds(nowUtc));

    /// <summary>
    /// For each audited symbol, the gap runs from its last quote to the earliest of now, session
    /// close and the pending check time, and is clamped at zero.
    /// </summary>
    private void CheckPendingOrders(long nowUnixNanoseconds)
    {
        if (zp.Count == 0)
            return;

        var maximumGap = zq;
        if (!maximumGap.HasValue)
            return;

        var maximumGapNanoseconds = maximumGap.GetValueOrDefault();
        var largestGapNanoseconds = -1L;
        List<Symbol>? releasedSymbols = null;
        foreach (var (symbol, control) in zp)
        {
            var checkUntilNanoseconds = Math.Min(nowUnixNanoseconds, control.SessionCloseNanoseconds);
            var pendingCheckTime = control.PendingCheckTimeNanoseconds;
            if (pendingCheckTime.HasValue)
                checkUntilNanoseconds = Math.Min(checkUntilNanoseconds, pendingCheckTime.GetValueOrDefault());

            // Example: last quote at 10:00:00, now 10:02:00, close at 16:00 and no check time give
            // a gap of 120 s in nanoseconds, which throws if zq is smaller.
            var gapNanoseconds = Math.Max(0L, checkUntilNanoseconds - control.LastUpdateNanoseconds);
            if (gapNanoseconds > largestGapNanoseconds)
                largestGapNanoseconds = gapNanoseconds;

            if (gapNanoseconds > maximumGapNanoseconds)
            {
                // The running largest gap is recorded before the throw, so the observed maximum
                // includes the failing gap. The symbol is then removed from zs and its quote is
                // invalidated in wj.
                RecordHistoricalQuoteGap(largestGapNanoseconds);
                var gapSeconds = (decimal)gapNanoseconds / 1_000_000_000m;
                zs.Remove(symbol);
                wj.InvalidateHistoricalExecutionQuote(symbol);
                throw new InvalidDataException(
                    $"Historical quote gap for '{symbol.Ticker}' exceeded the allowed maximum: " +
                    $"gap {gapSeconds}s, maximum {zr.MaxQuoteGapSeconds}s, " +
                    $"last quote {FormatUnixNanoseconds(control.LastUpdateNanoseconds)} ({control.LastUpdateNanoseconds}), " +
                    $"checked until {FormatUnixNanoseconds(checkUntilNanoseconds)} ({checkUntilNanoseconds}), " +
                    $"source {control.SourceIdentity}, " +
                    $"source timestamp {control.LastSourceTimestampNanoseconds?.ToString() ?? "none"}" +
                    ".");
            }

            // Once the session has closed or the pending check time is reached, the entry is
            // released. Removal waits until after the loop so zp is not changed while it is being
            // enumerated.
            if (nowUnixNanoseconds >= control.SessionCloseNanoseconds)
            {
                (releasedSymbols ??= new List<Symbol>()).Add(symbol);
                continue;
            }

            pendingCheckTime = control.PendingCheckTimeNanoseconds;
            if (pendingCheckTime.HasValue && nowUnixNanoseconds >= pendingCheckTime.GetValueOrDefault())
                (releasedSymbols ??= new List<Symbol>()).Add(symbol);
        }

        RecordHistoricalQuoteGap(largestGapNanoseconds);
        if (releasedSymbols == null)
            return;

        foreach (var symbol in releasedSymbols)
            zp.Remove(symbol);
    }

    /// <summary>
    /// Raises the maximum observed gap in zr only when the new gap in seconds is larger, using a
    /// with-expression copy. A negative input means nothing was measured and is ignored.
    /// </summary>
    private void RecordHistoricalQuoteGap(long gapNanoseconds)
    {
        if (gapNanoseconds < 0L)
            return;

        var gapSeconds = (decimal)gapNanoseconds / 1_000_000_000m;
        if (gapSeconds <= zr.MaximumObservedQuoteGapSeconds)
            return;

        zr = zr with
        {
            MaximumObservedQuoteGapSeconds = gapSeconds
        };
    }

    /// <summary>
    /// Moves an audited symbol's last-update time to the quote's source timestamp. Symbols not in
    /// zp are ignored, and a null source identity keeps the previous one.
    /// </summary>
    private void RecordOpenTradeAudit(HistoricalExecutionQuote quote)
    {
        if (!zp.TryGetValue(quote.Symbol, out var control))
            return;

        control.LastUpdateNanoseconds = quote.SourceTimestampNanoseconds;
        control.LastSourceTimestampNanoseconds = quote.SourceTimestampNanoseconds;
        control.SourceIdentity = quote.SourceIdentity ?? control.SourceIdentity;
    }

    /// <summary>
    /// Combines the sources in zu with the configured source and removes duplicate sources and
    /// duplicate audits. The results are ordered by exchange date, then by file name using ordinal
    /// comparison so the order does not depend on culture.
    /// </summary>
    private IReadOnlyList<HistoricalQuoteWindowAudit> CollectDataAudits(BacktestConfig config)
    {
        var sources = zu.Values
            .Select(IHistoricalExecutionQuoteSource (source) => source)
            .Concat(config.ExecutionQuoteSource == null
                ? Array.Empty<IHistoricalExecutionQuoteSource>()
                : new[] { config.ExecutionQuoteSource })
            .Distinct();

        return sources
            .SelectMany(GetQuoteWindowAudits)
            .Distinct()
            .OrderBy(audit => audit.ExchangeDate)
            .ThenBy(
                audit => audit.FileName,
                StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Loads from the trading date before StartDate through FetchEndDate, only on days the
    /// benchmark exchange is open. Each date fetches both the underlying and its index option
    /// symbol.
    /// </summary>
    private async Task LoadExecutionQuotesAsync(
        BacktestConfig config,
        IReadOnlyList<SymbolConfig> underlyings,
        CancellationToken ct)
    {
        if (config.ExecutionQuoteSource == null)
            return;

        var loadStart = PreviousExchangeTradingDate(config.StartDate, config.BenchmarkExchange);
        foreach (var sessionDate in loadStart.EachCalendarDayThrough(config.FetchEndDate)
                     .Where(date => config.BenchmarkExchange.IsOpen(date)))
        {
            var source = config.ExecutionQuoteSource;
            foreach (var symbol in underlyings)
            {
                var optionSymbol = IndexUniverse.IndexOptionSymbol(symbol.Ticker);
                // Each date D becomes the UTC range from D midnight to one tick before the next
                // midnight, so consecutive days never overlap.
                var sessionStart = DateTime.SpecifyKind(sessionDate, DateTimeKind.Utc);
                var sessionEnd = sessionStart.AddDays(1);
                await AddExecutionQuoteAsync(symbol.Ticker, source, sessionStart, sessionEnd.AddTicks(-1), ct).ConfigureAwait(false);
                await AddExecutionQuoteAsync(optionSymbol, source, sessionStart, sessionEnd.AddTicks(-1), ct).ConfigureAwait(false);
            }
        }
    }

    private async Task AddExecutionQuoteAsync(
        string ticker,
        IHistoricalExecutionQuoteSource source,
        DateTime start,
        DateTime end,
        CancellationToken ct)
    {
        // Quotes are grouped into runs: a quote earlier than the run's first quote closes that run
        // and starts a new one. Each run is merged in arrival order.
        var trailingChunk = Array.Empty<HistoricalExecutionQuote>();
        await foreach (var quote in source.LoadAsync(ticker, start, end, ct).ConfigureAwait(false))
        {
            if (!IsHistoricalExecutionQuote(quote))
                continue;

            if (trailingChunk.Length == 0 || quote.Timestamp >= trailingChunk[0].Timestamp)
            {
                Array.Resize(ref trailingChunk, trailingChunk.Length + 1);
                trailingChunk[^1] = quote;
                continue;
            }

            MergeChunk(trailingChunk);
            trailingChunk = [quote];
        }

        if (trailingChunk.Length > 0)
            MergeChunk(trailingChunk);

        // Throws on a negative source timestamp, which is before the Unix epoch, and otherwise
        // accepts the quote.
        static bool IsHistoricalExecutionQuote(HistoricalExecutionQuote quote)
        {
            if (quote.SourceTimestampNanoseconds < 0L)
                throw new InvalidDataException(
                    $"Historical quote for '{quote.Symbol}' has pre-1970 timestamp '{quote.Timestamp:O}'.");

            return true;
        }

        // Only changes a ticker already in zp. Afterward, the entry holds the chunk's last
        // non-null source identity and its last quote's timestamp, which is not necessarily the
        // latest one.
        void MergeChunk(HistoricalExecutionQuote[] chunk)
        {
            if (zp.TryGetValue(Symbol.Create(ticker), out var control))
            {
                foreach (var quote in chunk)
                    control.SourceIdentity = quote.SourceIdentity ?? control.SourceIdentity;

                foreach (var quote in chunk)
                    control.LastUpdateNanoseconds = quote.SourceTimestampNanoseconds;
            }
        }
    }
}
