/*
 * Drives a backtest through historical quotes by keeping one cursor per source in a priority
 * queue, ordered by source timestamp and then symbol text, and feeding out one quote at a time.
 * Timers and historical events that fall no later than the next quote run first. A shared state
 * object carries the window, cursors, queue and last-seen markers between the main loop and
 * ReplayQuotesUntilAsync, which is called after each step to bring quotes up to the new clock.
 * Cursor enumerators are disposed on exit, including after cancellation or failure.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Replays historical quote cursors in source-timestamp order, running scheduled timers and
    /// historical events that fall before the next quote, until the end of the window.
    /// </summary>
    private async Task RunHistoricalReplayAsync(
        HistoricalReplayPlan plan,
        DateTime startUtc,
        DateTime endUtc,
        IHistoricalExecutionQuoteSource source,
        CancellationToken cancellationToken)
    {
        var replay = new HistoricalReplayState
        {
            Engine = this,
            Plan = plan,
            StartUtc = startUtc,
            EndUtc = endUtc,
            Source = source,
            CancellationToken = cancellationToken,
            SeenSymbols = new HashSet<Symbol>(),
            LastSourceTimestampNanoseconds = -1L,
            LastCursorIndex = -1,
            CursorsBySymbol = new Dictionary<Symbol, HistoricalQuoteCursor>(),
            Queue = new PriorityQueue<HistoricalQuoteCursor, (long, string)>(
                Comparer<(long, string)>.Create(CompareReplayKeys)),
            Cursors = new List<HistoricalQuoteCursor>()
        };

        var quoteExecution = _options.HistoricalQuoteExecution;
        replay.IsReplayMode = quoteExecution.Mode == HistoricalQuoteExecutionModes.GetReplayMode();
        // Only the configured window is used when historical event quotes are off and no replay
        // anchor is set.
        replay.UseConfiguredWindowOnly = !HistoricalEventQuotesEnabled && !_replayAnchorNanoseconds.HasValue;
        replay.Window = CreateReplayWindow(replay.Plan, replay.StartUtc, replay.EndUtc);

        try
        {
            // Primes the queue with quotes up to the start time before any timer, event or quote
            // is handled.
            await ReplayQuotesUntilAsync(replay, replay.StartUtc, null, false);

            while (!_stopRequested)
            {
                replay.CancellationToken.ThrowIfCancellationRequested();

                // With an empty queue the next quote time falls back to EndUtc, so timers and
                // events before the window end still run.
                var nextQuoteUtc = replay.Queue.TryPeek(out var next, out _)
                    ? next.Current.TimestampUtc
                    : replay.EndUtc;
                var nextTimerUtc = GetNextTimerUtc();
                DateTime? nextEventUtc = HistoricalEventQuotesEnabled
                    ? GetNextHistoricalEventUtc(replay.Plan)
                    : null;

                // A timer wins a tie with a quote and with an event, but yields to an event that
                // is strictly earlier: with a timer at 10:00 and an event at 09:59 the event
                // branch runs first.
                if (nextTimerUtc is { } timerUtc &&
                    timerUtc < replay.EndUtc &&
                    timerUtc <= nextQuoteUtc &&
                    !(nextEventUtc is { } earlierEventUtc && earlierEventUtc < timerUtc))
                {
                    AdvanceClockTo(timerUtc);
                    _clock = timerUtc;
                    NativeCore.AdvanceTime(timerUtc);
                    DispatchClock(timerUtc, null, false);
                    RunDueTimers(timerUtc);
                    // Pending actions are flushed after timers and again after scheduled events,
                    // so those queued by timers are applied before scheduled events run.
                    FlushPendingActions();
                    RunDueScheduledEvents(timerUtc);
                    FlushPendingActions();
                    ResetTimerDispatch();
                    await ReplayQuotesUntilAsync(replay, timerUtc, null, true);
                    continue;
                }

                if (nextEventUtc is { } eventUtc &&
                    eventUtc < replay.EndUtc &&
                    eventUtc <= nextQuoteUtc)
                {
                    DispatchHistoricalEvents(replay.Plan, eventUtc);
                    await ReplayQuotesUntilAsync(replay, eventUtc, null, true);
                    continue;
                }

                // The loop ends once no cursor has a quote left.
                if (!replay.Queue.TryDequeue(out var cursor, out _))
                    break;

                SetSourceTimestamp(cursor.Current.SourceTimestampNanoseconds);
                ApplyHistoricalQuote(cursor.Current, cursor.Source.ProvenanceIdentity, cursor.ExecuteWindow);
                await ReplayQuotesUntilAsync(
                    replay,
                    cursor.Current.TimestampUtc,
                    cursor.Current.SourceTimestampNanoseconds,
                    false);

                // A cursor is queued again under the key of its new current quote; an exhausted
                // cursor is dropped.
                if (await cursor.MoveNextAsync(cursor.WindowStart, replay.EndUtc))
                {
                    replay.Queue.Enqueue(
                        cursor,
                        (cursor.Current.SourceTimestampNanoseconds, cursor.Current.Symbol.ToString()));
                }
            }

            // Also reached on a stop request, so the clock still finishes at the window end.
            AdvanceClockTo(replay.EndUtc);
        }
        finally
        {
            // Runs on every exit path, so enumerators are released even when cancellation throws.
            foreach (var cursor in replay.Cursors)
            {
                await cursor.Enumerator.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// State shared between the replay loop and the per-clock quote replay step.
    /// </summary>
    private sealed class HistoricalReplayState
    {
        public BacktestEngine Engine = null!;
        public HistoricalReplayPlan Plan = null!;
        public DateTime StartUtc;
        public DateTime EndUtc;
        public IHistoricalExecutionQuoteSource Source = null!;
        public CancellationToken CancellationToken;
        public HistoricalReplayWindow Window = null!;
        /// <summary>
        /// The replay starts this and LastCursorIndex at -1, before any quote has been applied.
        /// </summary>
        public long LastSourceTimestampNanoseconds;
        public int LastCursorIndex;
        public bool UseConfiguredWindowOnly;
        public bool IsReplayMode;
        public HashSet<Symbol> SeenSymbols = null!;
        public Dictionary<Symbol, HistoricalQuoteCursor> CursorsBySymbol = null!;
        public List<HistoricalQuoteCursor> Cursors = null!;
        public PriorityQueue<HistoricalQuoteCursor, (long, string)> Queue = null!;
    }
}
