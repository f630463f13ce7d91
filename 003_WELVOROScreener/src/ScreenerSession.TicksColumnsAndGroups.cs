using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Screener.Data;
using WELVORO.Screener.Models;

namespace WELVORO.Screener;

/// <summary>
/// One screener session: its rows, columns, groups and per-row state.
/// </summary>
public sealed partial class ScreenerSession
{
    /// <summary>
    /// Applies catch-up bars to a row and refreshes it when any bar changed
    /// the row's stored bars.
    /// </summary>
    /// <param name="rowId">The symbol row identifier, for example
    /// <c>BTC-USD</c>.</param>
    /// <param name="bars">Bars returned by the catch-up loader, ordered as
    /// delivered by the upstream feed. Empty snapshots are ignored.</param>
    /// <param name="requestedTimeframe">The timeframe that produced the
    /// snapshot. Null identifies the row's primary timeframe.</param>
    public void OnCatchUpBars(string rowId, IReadOnlyList<Bar> bars, Timeframe? requestedTimeframe = null)
    {
        ArgumentNullException.ThrowIfNull(bars);
        lock (syncRoot)
        {
            if (!rowStates.TryGetValue(rowId, out var state)) return;
            var timeframe = requestedTimeframe ?? state.PrimaryRequestedTimeframe;
            var primary = timeframe == state.PrimaryRequestedTimeframe;
            // Catch-up bars never change Massive rows.
            if (state.Symbol.Market == Market.Massive) return;
            var seeded = false;

            foreach (var bar in bars)
            {
                // A default result means the bar left the stored bars as they were, so it neither
                // marks the row seeded nor moves LastBarTime.
                if (state.UpsertBar(timeframe, bar) == default) continue;
                seeded = true;
                // LastBarTime only moves forward, so an older bar later in the snapshot cannot
                // pull it back.
                if (bar.Timestamp > state.LastBarTime)
                    state.LastBarTime = bar.Timestamp;
            }
            // An empty snapshot, or one that changed nothing, leaves HasData, the receive time and
            // the cells untouched.
            if (!seeded) return;

            // The primary timeframe rebuilds the quote from RecentBars; any other timeframe only
            // resyncs its own forming bar.
            if (primary)
                state.Quote.ApplyBarHistory(state.RecentBars);
            else
                state.SyncAdditionalFormingBar(timeframe);

            state.HasData = true;
            state.LastReceivedUtc = clock();
            RefreshRows(state, false, false, SparklineAdvance.Append, false);
        }
    }

    /// <summary>
    /// Returns the row's additional timeframe subscriptions. Thread-safe.
    /// </summary>
    public IReadOnlyList<(Timeframe realTime, Timeframe requested)> GetAdditionalTimeframeSubscriptions(string rowId)
    {
        lock (syncRoot)
            return rowStates.TryGetValue(rowId, out var state)
                ? [.. state.AdditionalRequestedTimeframes.Select(timeframe => (state.EffectiveTimeframe, timeframe))]
                : [];
    }

    /// <summary>
    /// Applies a normal latest-trade broadcast. Delegates to
    /// <see cref="ApplyTick"/> with recovery turned off.
    /// </summary>
    public void OnTick(string rowId, Tick tick) => ApplyTick(rowId, tick, recovered: false);

    /// <summary>
    /// Applies a trade recovered at startup.
    /// </summary>
    public void OnRecoveredTick(string rowId, Tick tick) => ApplyTick(rowId, tick, recovered: true);

    private void ApplyTick(string rowId, Tick tick, bool recovered)
    {
        ArgumentNullException.ThrowIfNull(tick);
        lock (syncRoot)
        {
            if (!rowStates.TryGetValue(rowId, out var state)) return;
            var massiveTrade = tick.TickType == TickType.Trade && tick.Symbol.Market == Market.Massive;
            var previousFormingBar = state.Quote.MassiveFormingBar;
            var rowApplied = massiveTrade && state.ApplyTick(tick);

            var previousUpdate = state.Quote.LastUpdateUtc;
            var barChanged = state.Quote.ApplyTick(tick, state.EffectiveTimeframe);
            var updateChanged = state.Quote.LastUpdateUtc != previousUpdate;
            // The forming bar counts as changed when the row accepted a Massive trade or the quote
            // now holds a different forming-bar object. ReferenceEquals cannot see edits made in
            // place to the same bar.
            var formingChanged = rowApplied || !ReferenceEquals(previousFormingBar, state.Quote.MassiveFormingBar);

            var unchanged = !barChanged && !updateChanged && !formingChanged;
            // A recovered tick that changes nothing returns before HasData and LastReceivedUtc are
            // touched. Replaying an already-applied startup trade therefore leaves the row's
            // receive time alone, while a live tick still stamps it.
            if (unchanged && recovered) return;

            state.HasData = true;
            state.LastReceivedUtc = clock();
            if (unchanged) return;

            // Falls back to the tick's own timestamp when the quote has no update time.
            state.LastBarTime = state.Quote.LastUpdateUtc ?? tick.Timestamp;
            // For Massive rows the sparkline gains a point only when the forming bar changed; rows
            // of other markets always append.
            var advance = state.Symbol.Market == Market.Massive && !formingChanged
                ? SparklineAdvance.None
                : SparklineAdvance.Append;
            // Recovered ticks pass false as the third argument. The last argument is true only
            // when the current bar itself did not change.
            RefreshRows(state, false, !recovered, advance, !barChanged);
        }
    }

    /// <summary>Adds a column to the session and back-fills its derived state.</summary>
    /// <param name="spec">The new column.</param>
    /// <returns>True when added; false when the id already exists.</returns>
    public bool AddColumn(ScreenerColumnSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (string.IsNullOrWhiteSpace(spec.Timeframe)) throw new ArgumentException("Screener column timeframe is required.", nameof(spec));
        lock (syncRoot)
        {
            // Reject duplicate column ids.
            if (columnSpecs.Any(c => c.Id == spec.Id)) return false;

            columnSpecs.Add(spec);

            // Back-fill: engine-backed columns join every row's engine and
            // are evaluated; sparklines get their buffer; other columns are
            // evaluated directly.
            foreach (var state in rowStates.Values)
            {
                var kind = spec.Kind;
                // Indicator and computed columns join each row's engine, fed with that row's
                // RecentBars, before their cell is evaluated.
                var engineColumn = kind == ScreenerColumnKind.Indicator || kind == ScreenerColumnKind.Computed;
                if (engineColumn)
                {
                    state.Engine.AddColumn(spec, state.Spec, state.RecentBars);
                    EvaluateCell(state, spec);
                }
                else if (spec.Kind == ScreenerColumnKind.Sparkline)
                    UpdateSparkline(state, spec);
                else
                    EvaluateCell(state, spec);
            }
        }
        return true;
    }

    /// <summary>Removes a column and drops its derived state.</summary>
    /// <param name="columnId">The id of the column to remove.</param>
    public void RemoveColumn(string columnId)
    {
        ArgumentNullException.ThrowIfNull(columnId);
        lock (syncRoot)
        {
            var idx = columnSpecs.FindIndex(c => c.Id == columnId);
            if (idx < 0) return;
            var removed = columnSpecs[idx];
            columnSpecs.RemoveAt(idx);

            // Clear per-column state on every row.
            foreach (var state in rowStates.Values)
            {
                // The release receives columnSpecs with the removed column already taken out.
                if (removed.Kind == ScreenerColumnKind.Sparkline && state.Symbol.Market == Market.Massive)
                    state.ReleaseColumnTimeframe(removed, columnSpecs);
                state.Engine.RemoveColumn(columnId);
                state.Sparklines.Remove(columnId);
                state.SparklineBuckets.Remove(columnId);
                state.SparklineSequences.Remove(columnId);
                state.MassiveFormingSparklines.Remove(columnId);
                state.MassiveSparklineResets.Remove(columnId);
                state.Cells.Remove(columnId);
                // cellValues is keyed by (row id, column id), so each row's entry for this column
                // is dropped here.
                cellValues.Remove((state.Spec.RowId, columnId));
            }
        }
    }

    /// <summary>Adds a group to the session.</summary>
    /// <param name="group">The new group.</param>
    /// <returns>True when added; false when the id already exists.</returns>
    public bool AddGroup(ScreenerGroupSpec group)
    {
        ArgumentNullException.ThrowIfNull(group);
        lock (syncRoot)
        {
            if (groupSpecs.Any(g => g.GroupId == group.GroupId)) return false;
            // Order the group after everything already in the list.
            var nextOrder = groupSpecs.Count == 0 ? 0 : groupSpecs.Max(g => g.Order) + 1;
            groupSpecs.Add(group with { Order = nextOrder });
        }
        return true;
    }
}
