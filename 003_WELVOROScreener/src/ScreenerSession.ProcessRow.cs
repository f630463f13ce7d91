/*
 * Warms a row's sparkline columns. It copies the column list under syncRoot, then fetches bars
 * with an await outside the lock for each column that lacks enough bars. Each result is applied
 * back under the lock only if the row and column still exist. The row is refreshed once at the end
 * if any column received bars.
 */
using WELVORO.Core.Models;
using WELVORO.Screener.Data;
using WELVORO.Screener.Models;

namespace WELVORO.Screener;

public sealed partial class ScreenerSession {
    /// <summary>How a newest-end reconnect changed the retained minute store.</summary>
    private enum RetainedBarChange {
        None,
        Appended,
        Latest,
        Previous,
        Older
    }

    /// <summary>How a newest-end reconnect changed the massive minute store.</summary>
    private enum MassiveBarChange {
        None,
        Older,
        Latest
    }

    /// <summary>How a reconnect changed the dedicated 1-minute stream that feeds live sparkline shape.</summary>
    private enum SparklineAdvance {
        None,
        Append,
        ReplaceLast,
        Reset
    }

    private async Task ProcessRowAsync(IScreenerDataSource screenerDataSource, ScreenerRowState row, CancellationToken cancellationToken) {
        ScreenerColumnSpec[] columns;
        // Copies the sparkline specs under the lock so that the loop and the awaits below work on
        // a fixed array even if columnSpecs changes meanwhile.
        lock (this.syncRoot) columns = this.columnSpecs.Where(spec => spec.Kind == ScreenerColumnKind.Sparkline).ToArray();
        if (columns.Length == 0)
            return;
        var warm = false;
        for (var i = 0; i < columns.Length; i++) {
            var spec = columns[i];
            var sessionTimeframe = ResolveSparklineTimeframe(spec, row.EffectiveTimeframe);
            // The row's existing bars may already be enough when the column uses the row's own
            // timeframe, or always for CryptoIbHistorical. Two or more bars means no fetch.
            if (sessionTimeframe == row.EffectiveTimeframe || row.Symbol.Market == Market.CryptoIbHistorical) {
                int minutes;
                lock (this.syncRoot) minutes = row.Symbol.Market == Market.CryptoIbHistorical ? row.GetBarsForTimeframe(row.ResolveColumnTimeframe(spec)).Count : row.RecentBars.Count;
                if (minutes >= 2)
                    continue;
            }
            var seed = FetchBarsAsync(screenerDataSource, row.Symbol, sessionTimeframe, GetSparklineHistoryLength(spec), cancellationToken).ConfigureAwait(false);
            var bars = await seed;
            if (bars.Count == 0)
                continue;
            lock (this.syncRoot) {
                // The fetch was awaited without the lock, so the row may have been removed in the
                // meantime. If so, nothing more is applied.
                if (!this.rowStates.ContainsKey(row.Spec.RowId)) return;
                if (!this.columnSpecs.Contains(spec)) continue;
                if (row.Symbol.Market == Market.CryptoIbHistorical)
                    this.ApplyColumnBars(row, spec, bars);
                else
                    FillSparkline(row, spec, bars);
                warm = true;
            }
        }
        if (warm) {
            lock (this.syncRoot) {
                if (this.rowStates.ContainsKey(row.Spec.RowId))
                    this.RefreshRows(row, true, false, SparklineAdvance.None, false);
            }
        }
    }
}
