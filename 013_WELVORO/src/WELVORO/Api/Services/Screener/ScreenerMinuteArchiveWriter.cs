using WELVORO.Core.Models;
using Backtesting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Queues <b>closed</b> minute bars from a screener fetch for the account's minute archive, so that
/// later requests can reuse them.
/// </summary>
/// <remarks>
/// The in-progress minute is excluded. A later request simply fetches that one minute again.
/// </remarks>
public sealed partial class ScreenerMinuteArchiveWriter : IDisposable
{
    private readonly string workspaceStorage;
    private readonly long currentMinuteTicks;
    private readonly Action<string, DateTime, DateTime>? archiveCompletedObserver;
    private readonly ILoggerFactory? loggerFactory;
    private readonly ILogger logger;
    private readonly RepairQueue writer;
    private int scheduled;
    private readonly string accountFolderId;

    /// <summary>
    /// Queues the closed minute bars in <paramref name="bars"/> for a background archive write.
    /// If a pending range already exists for the same ticker, the two ranges are merged. When
    /// several bars in one call share a minute, the later bar wins.
    /// </summary>
    public void Enqueue(Symbol symbol, IReadOnlyList<Bar> bars, DateTime windowFromUtc, DateTime requestedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(bars);
        // Bars stamped in this minute or later are still open and are never archived.
        var openMinuteUtc = ClampToOpenMinute(FloorToMinute(requestedAtUtc));
        var closedBars = new SortedDictionary<DateTime, Bar>();

        foreach (var bar in bars)
        {
            if (bar.Timeframe != Timeframe.Minute)
            {
                continue;
            }

            var minuteUtc = FloorToMinute(bar.Timestamp);
            if (minuteUtc < openMinuteUtc)
            {
                // Keys are floored minutes, so bars at 10:00:15 and 10:00:45 share the key 10:00
                // and the second replaces the first.
                closedBars[minuteUtc] = bar;
            }
        }

        // The window ends one minute before the open minute: an open minute of 10:07 gives a last
        // closed minute of 10:06.
        var window = new ArchiveWindow(FloorToMinute(windowFromUtc), openMinuteUtc.AddMinutes(-1), closedBars);
        // Nothing is queued when no bar is closed or when the window start falls after the last
        // closed minute.
        if (closedBars.Count == 0 || window.CompletedToUtc < window.FromUtc)
        {
            return;
        }

        // Upper-casing lets differently cased tickers share one pending window.
        var ticker = symbol.Ticker.ToUpperInvariant();
        // The read, merge, store and enqueue happen under one lock so concurrent calls for a
        // ticker cannot overwrite each other's range.
        lock (pendingGate)
        {
            if (pendingWindows.TryGetValue(ticker, out var pending))
            {
                window = pending.Merge(window);
            }

            pendingWindows[ticker] = window;
            pendingRepair = writer.EnqueueRepair(
                AccountFolder,
                ticker,
                window.FromUtc,
                window.CompletedToUtc,
                (fromUtc, toUtc, cancellationToken) => ArchiveAsync(ticker, fromUtc, toUtc, cancellationToken));
        }
    }

    private sealed record ArchiveWindow(DateTime FromUtc, DateTime CompletedToUtc, SortedDictionary<DateTime, Bar> Bars)
    {
        /// <summary>
        /// Merges <paramref name="other"/> into this window. Bars from <paramref name="other"/> win
        /// on equal timestamps. If the two windows neither overlap nor touch, the one that ends
        /// later is returned unchanged.
        /// </summary>
        public ArchiveWindow Merge(ArchiveWindow other)
        {
            // Touching counts as overlapping: 10:00–10:05 and 10:06–10:09 merge into 10:00–10:09.
            if (other.FromUtc > CompletedToUtc.AddMinutes(1) || FromUtc > other.CompletedToUtc.AddMinutes(1))
            {
                return other.CompletedToUtc >= CompletedToUtc ? other : this;
            }

            var merged = new SortedDictionary<DateTime, Bar>(Bars);
            foreach (var (timestamp, bar) in other.Bars)
            {
                merged[timestamp] = bar;
            }

            return new ArchiveWindow(
                FromUtc < other.FromUtc ? FromUtc : other.FromUtc,
                CompletedToUtc > other.CompletedToUtc ? CompletedToUtc : other.CompletedToUtc,
                merged);
        }
    }
}
