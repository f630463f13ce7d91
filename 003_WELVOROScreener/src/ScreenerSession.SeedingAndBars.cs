using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.Screener.Data;
using WELVORO.Screener.Models;
using App.Text;

namespace WELVORO.Screener;

/// <summary>
/// One screener tab's worth of state: the row/column definitions, the
/// per-row state and the alert-event queue. All of it is guarded by a
/// single lock (<c>syncRoot</c>).
/// </summary>
public sealed partial class ScreenerSession
{
    /// <summary>
    /// <b>True</b> when the row exists and has received bar data.
    /// </summary>
    public bool RowHasData(string rowId)
    {
        // An unknown row reports false.
        lock (syncRoot)
            return rowStates.TryGetValue(rowId, out var s) && s.HasData;
    }

    /// <summary>
    /// Rows that currently pass, in the order of the row definitions.
    /// </summary>
    public IReadOnlyList<string> GetPassingRowIds()
    {
        lock (syncRoot)
        {
            var ordered = new List<string>(rowStates.Count);
            foreach (var row in rowSpecs)
            {
                // The loop walks the row definitions rather than the dictionary, so the output
                // keeps definition order.
                if (rowStates.TryGetValue(row.RowId, out var s) && s.Passed)
                    ordered.Add(row.RowId);
            }
            return ordered;
        }
    }

    /// <summary>
    /// Drains the pending alert queue. Each call returns the events that
    /// were queued since the previous drain.
    /// </summary>
    public IReadOnlyList<ScreenerAlertEvent> DrainAlerts()
    {
        lock (syncRoot)
        {
            // An empty queue returns the shared empty array without allocating.
            if (PendingAlerts.Count == 0) return Array.Empty<ScreenerAlertEvent>();
            // The events are copied before clearing, so the returned array stays valid after later
            // alerts are queued.
            var drained = PendingAlerts.ToArray();
            PendingAlerts.Clear();
            return drained;
        }
    }

    /// <summary>
    /// Re-evaluate every row against the bars it currently holds.
    /// Doesn't run the seeding step — call <see cref="SeedAsync"/> first.
    /// </summary>
    public void EvaluateAllRows()
    {
        lock (syncRoot)
        {
            // All flags are false, so rows are re-evaluated without being treated as having
            // received a new bar and without advancing sparklines.
            foreach (var state in rowStates.Values)
                RefreshRows(state, false, false,
                         SparklineAdvance.None, false);
        }
    }

    /// <summary>
    /// Seed every row with the bar history it needs to start evaluating.
    /// </summary>
    /// <returns>
    /// A task that completes once every row has been processed or the
    /// operation was cancelled.
    /// </returns>
    public async Task SeedAsync(IScreenerDataSource dataSource, CancellationToken cancellationToken = default)
    {
        var states = new List<ScreenerRowState>(rowSpecs.Count);
        // Rows are snapshotted under the lock and refreshed outside it, because the lock can't be
        // held across an await. Rows without state are skipped, and the order follows the row
        // definitions.
        lock (syncRoot)
        {
            foreach (var row in rowSpecs)
                if (rowStates.TryGetValue(row.RowId, out var state)) states.Add(state);
        }
        foreach (var state in states)
        {
            await RefreshRowAsync(dataSource, state, cancellationToken).ConfigureAwait(false);
            // Cancellation is checked only after a row finishes, so the row in progress completes
            // and the method then returns normally without throwing.
            if (cancellationToken.IsCancellationRequested) return;
        }
    }

    /// <summary>
    /// Number of bars this row needs: at least 1, the row's configured
    /// lookback, the history required by its variables, and the history of
    /// every sparkline column drawn at the row's effective timeframe.
    /// </summary>
    private int ComputeLookbackBars(ScreenerRowState state)
    {
        // A zero or negative lookback still yields 1. Example: lookback 0, required 50, sparkline
        // history 120 gives 120.
        int barCount = System.Math.Max(1, state.Spec.LookbackBars);
        if (requiredHistoryByRowId.TryGetValue(state.Spec.RowId, out int required))
        {
            barCount = System.Math.Max(barCount, required);
        }
        lock (syncRoot)
        {
            foreach (ScreenerColumnSpec column in columnSpecs)
            {
                if (column.Kind != ScreenerColumnKind.Sparkline)
                {
                    continue;
                }
                // Massive rows count every sparkline column. Other markets count only columns
                // whose resolved timeframe equals the row's effective timeframe.
                if (state.Symbol.Market != Market.Massive &&
                    ResolveSparklineTimeframe(column, state.EffectiveTimeframe) != state.EffectiveTimeframe)
                {
                    continue;
                }
                barCount = System.Math.Max(barCount, GetSparklineHistoryLength(column));
            }
        }
        return barCount;
    }

    private static IEnumerable<Timeframe> GetFallbackTimeframes(Timeframe timeframe)
    {
        return ScreenerEffectiveResolution.Fallbacks(timeframe);
    }

    // ---- bar-arrival hooks (called by the host adapter) ----

    /// <summary>
    /// Push a bar at the row's primary timeframe. Unknown rows are ignored.
    /// The bar is merged into the row's retained history and quote, and the
    /// row is re-evaluated when anything changed.
    /// </summary>
    public void OnBar(string rowId, Bar bar)
    {
        RetainedBarChange retainedBarChange;
        MassiveBarChange massiveBarChange;
        System.ArgumentNullException.ThrowIfNull(bar, StringTable.GetText18());
        lock (syncRoot)
        {
            if (!rowStates.TryGetValue(rowId, out var value))
            {
                return;
            }
            if (value.Symbol.Market == Market.Massive)
            {
                massiveBarChange = value.UpsertBar(value.PrimaryRequestedTimeframe, bar);
                if (massiveBarChange == MassiveBarChange.None)
                {
                    return;
                }
                // The quote is rebuilt from the whole recent history because an upsert may have
                // replaced an older bar rather than added one.
                value.Quote.ApplyBarHistory(value.RecentBars);
                value.HasData = true;
                value.LastReceivedUtc = clock();
                // The upserted bar can be older than the newest one, so the last bar time only
                // moves forward.
                if (bar.Timestamp > value.LastBarTime)
                {
                    value.LastBarTime = bar.Timestamp;
                }
                RefreshRows(
                    value,
                    false,
                    massiveBarChange == MassiveBarChange.Latest,
                    SparklineAdvance.Append,
                    false);
                return;
            }
            // Futures bars may revise an existing bar, while other markets only append.
            retainedBarChange = value.Symbol.Market == Market.Futures
                ? value.UpsertRetainedBar(value.PrimaryRequestedTimeframe, bar)
                : value.AppendRetainedBar(value.PrimaryRequestedTimeframe, bar);
            // Only a genuinely new bar advances the quote and the engine and moves the last bar
            // time.
            if (retainedBarChange == RetainedBarChange.Appended)
            {
                value.Quote.OnBar(bar);
                value.Engine.OnBar(bar);
                value.HasData = true;
                value.LastReceivedUtc = clock();
                value.LastBarTime = bar.Timestamp;
                RefreshRows(
                    value,
                    false,
                    true,
                    SparklineAdvance.Append,
                    false);
                return;
            }
            if (retainedBarChange == RetainedBarChange.None)
            {
                return;
            }
            // A revised bar updates the quote in place and does not feed the engine. It counts as
            // the most recent bar only when it revised the latest one.
            value.Quote.ProcessBar(bar, retainedBarChange == RetainedBarChange.Latest, retainedBarChange == RetainedBarChange.Previous);
            value.HasData = true;
            value.LastReceivedUtc = clock();
            RefreshRows(
                value,
                false,
                retainedBarChange == RetainedBarChange.Latest,
                SparklineAdvance.Append,
                false);
        }
    }

    /// <summary>
    /// Push a bar at <paramref name="requestedTimeframe"/>. Bars at a
    /// timeframe other than the row's <c>PrimaryRequestedTimeframe</c> are
    /// merged into that timeframe's retained history; bars at the primary
    /// timeframe only sync the forming bar and refresh the row.
    /// </summary>
    public void OnColumnTimeframeBar(string rowId, Timeframe requestedTimeframe, Bar bar)
    {
        // The default value is kept when the bar is at the primary timeframe, where nothing is
        // merged.
        MassiveBarChange massiveBarChange = default(MassiveBarChange);
        System.ArgumentNullException.ThrowIfNull(bar, StringTable.GetText18());
        lock (syncRoot)
        {
            if (!rowStates.TryGetValue(rowId, out var state))
            {
                return;
            }
            if (requestedTimeframe != state.PrimaryRequestedTimeframe)
            {
                if (state.Symbol.Market != Market.Massive)
                {
                    RetainedBarChange retainedBarChange = state.Symbol.Market == Market.Futures
                        ? state.UpsertRetainedBar(requestedTimeframe, bar)
                        : state.AppendRetainedBar(requestedTimeframe, bar);
                    if (retainedBarChange == RetainedBarChange.None)
                        return;
                    state.HasData = true;
                    state.LastReceivedUtc = clock();
                    if (retainedBarChange == RetainedBarChange.Appended)
                        state.LastBarTime = bar.Timestamp;
                    // Appending or revising the latest bar at a secondary timeframe both count as
                    // the most recent bar. Sparklines are not advanced on this path.
                    bool isMostRecentPrimaryBar =
                        retainedBarChange is RetainedBarChange.Appended or RetainedBarChange.Latest;
                    RefreshRows(state, false, isMostRecentPrimaryBar,
                        SparklineAdvance.None, false);
                    return;
                }
                // Massive bars at a secondary timeframe are upserted and then share the tail below
                // with primary-timeframe bars.
                massiveBarChange = state.UpsertBar(requestedTimeframe, bar);
                if (massiveBarChange == MassiveBarChange.None)
                    return;
            }
            state.HasData = true;
            state.LastReceivedUtc = clock();
            // Only forward moves are recorded, since an upsert can touch an older bar.
            if (bar.Timestamp > state.LastBarTime)
                state.LastBarTime = bar.Timestamp;
            state.SyncAdditionalFormingBar(requestedTimeframe);
            RefreshRows(state, false, massiveBarChange == MassiveBarChange.Latest,
                         SparklineAdvance.Append, false);
        }
    }
}
