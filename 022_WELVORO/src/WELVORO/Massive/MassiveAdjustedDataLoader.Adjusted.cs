using System.Runtime.CompilerServices;

namespace WELVORO.Massive;

public sealed partial class MassiveAdjustedDataLoader
{
    /// <summary>
    /// Streams the raw items of one ticker adjusted by its corporate-action table. As in
    /// AdjustBarsAsync, the snapshot refresh gets the first item's date, and the table is resolved
    /// once, before that item is adjusted.
    /// </summary>
    private async IAsyncEnumerable<T> LoadAdjustedAsync<T>(
        string ticker,
        IAsyncEnumerable<T> rawItems,
        Func<T, DateOnly> getEffectiveDate,
        Func<T, AdjustmentTable?, T> adjust,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        AdjustmentTable? table = null;
        var resolved = false;
        await foreach (var raw in rawItems.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (!resolved)
            {
                if (_prepareSnapshotAsync is not null)
                {
                    await _prepareSnapshotAsync(ticker, getEffectiveDate(raw), cancellationToken).ConfigureAwait(false);
                }

                table = ResolveAdjustmentTable(ticker);
                resolved = true;
            }

            yield return adjust(raw, table);
        }
    }
}
