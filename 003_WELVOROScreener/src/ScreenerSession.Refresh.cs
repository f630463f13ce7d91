/*
 * Refreshes the screener's tracked rows from a data source, either whole rows or one sparkline
 * column. Both paths copy the row states under syncRoot, then process the copy with
 * Parallel.ForEachAsync, at most 8 rows at once and one at a time in replay mode. LoadBarsAsync is
 * a helper that walks fallback timeframes until one yields bars.
 */
using WELVORO.Core.Models;
using WELVORO.Screener.Models;

namespace WELVORO.Screener;

public sealed partial class ScreenerSession
{
    /// <summary>Reads recent bars, trying each fallback timeframe until one returns data.</summary>
    private static async Task<IReadOnlyList<Bar>> LoadBarsAsync(
        Data.IScreenerDataSource dataSource,
        Symbol symbol,
        Timeframe timeframe,
        int barCount,
        CancellationToken ct)
    {
        // Timeframes are tried in the order GetFallbackTimeframes yields them; the first non-empty
        // result wins and later ones are not queried.
        foreach (var tf in GetFallbackTimeframes(timeframe))
        {
            var bars = await dataSource.GetRecentBarsAsync(symbol, tf, barCount, ct).ConfigureAwait(false);
            if (bars.Count > 0)
            {
                return bars;
            }
        }

        // If every candidate came back empty, callers get an empty list rather than null.
        return Array.Empty<Bar>();
    }

    /// <summary>Refreshes every tracked row from the given data source.</summary>
    public async Task RefreshForConnectionAsync(Data.IScreenerDataSource src, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(src);
        ScreenerRowState[] peers;
        lock (syncRoot)
        {
            // The copy taken under the lock fixes the set of rows for this refresh, even if rows
            // are added or removed meanwhile.
            peers = rowStates.Values.ToArray();
        }

        if (peers.Length == 0)
        {
            return;
        }

        // Workers never exceed the row count: 3 rows give 3 workers, and 20 rows give 8.
        var workers = Math.Min(8, peers.Length);
        if (src.Mode == ScreenerRefreshMode.Replay)
        {
            workers = 1;
        }

        await Parallel.ForEachAsync(
            peers,
            new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = ct },
            async (w, t) => await RefreshRowAsync(src, w, t).ConfigureAwait(false)).ConfigureAwait(false);
    }

    /// <summary>
    /// Reloads a sparkline column for every tracked row; other column kinds are left untouched.
    /// </summary>
    public async Task RefreshColumnAsync(
        Data.IScreenerDataSource src,
        ScreenerColumnSpec spec,
        CancellationToken ct)
    {
        // Other column kinds return before any snapshot or data call.
        if (spec.Kind != ScreenerColumnKind.Sparkline)
        {
            return;
        }

        ScreenerRowState[] starts;
        lock (syncRoot)
        {
            starts = rowStates.Values.ToArray();
        }

        // Each row gets its own RefreshContext, so parallel loads share no context object.
        await Parallel.ForEachAsync(
            starts,
            new ParallelOptions { MaxDegreeOfParallelism = src.Mode == ScreenerRefreshMode.Replay ? 1 : 8, CancellationToken = ct },
            async (w, t) => await new RefreshContext { Session = this, Column = spec, DataSource = src }.LoadSparklineAsync(w, t).ConfigureAwait(false)).ConfigureAwait(false);
    }
}
