/*
 * Streams trade ticks for one symbol across [startUtc, endUtc) by stitching archived partitions
 * together with a fallback source. Each manifest's active windows are cut into selection ranges
 * and sorted by start. A cursor walks them in order: gaps before a segment and after the last one
 * go to readFallback, and covered spans are decoded block by block. For example, with segments
 * 09:00–10:00 and 11:00–12:00 over 08:00–12:30, the fallback serves 08:00–09:00, 10:00–11:00 and
 * 12:00–12:30.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    private static async IAsyncEnumerable<Tick> ReadPartitionedTicks(
        IReadOnlyList<(string ManifestPath, Manifest Manifest)> manifests,
        Symbol symbol,
        DateTime startUtc,
        DateTime endUtc,
        Func<DateTime, DateTime, IAsyncEnumerable<Tick>> readFallback,
        [EnumeratorCancellation] CancellationToken ct,
        TickReplayTimestampFilter timestampFilter)
    {
        var segments = manifests
            .SelectMany(entry => EnumerateSelectionRanges(GetActiveWindows(entry.Manifest), startUtc, endUtc)
                .Select(range => (entry.ManifestPath, entry.Manifest, range.Start, range.End)))
            .OrderBy(segment => segment.Start);

        DateTime cursor = startUtc;
        foreach (var segment in segments)
        {
            // Once the cursor has advanced, a segment starting before it means two segments
            // overlap, so reading stops rather than yielding ticks twice.
            if (cursor != startUtc && segment.Start < cursor)
            {
                throw new InvalidDataException(StringTable.LoadText1045());
            }

            if (cursor < segment.Start)
            {
                await foreach (var fallbackTick in readFallback(cursor, segment.Start).WithCancellation(ct))
                {
                    yield return fallbackTick;
                }
            }

            // Clamps the segment to the cursor and endUtc, so the span read is half-open [fromUtc,
            // toUtc).
            DateTime fromUtc = cursor > segment.Start ? cursor : segment.Start;
            DateTime toUtc = endUtc < segment.End ? endUtc : segment.End;
            // Keeps only blocks whose nanosecond range overlaps [fromUtc, toUtc).
            foreach (var block in segment.Manifest.Blocks.Where(block => block.LastNs >= ToNs(fromUtc) && block.FirstNs < ToNs(toUtc)))
            {
                var decoded = await ReadBlockAsync(Path.GetDirectoryName(segment.ManifestPath), block, ct).ConfigureAwait(false);
                var columnIndexes = decoded.Columns
                    .Select((column, index) => (column, index))
                    .ToDictionary(pair => pair.column, pair => pair.index, StringComparer.Ordinal);
                var rows = decoded.Rows;
                for (int i = 0; i < rows.Length; i++)
                {
                    string[] row = rows[i];
                    ct.ThrowIfCancellationRequested();
                    // A whole block is decoded even when it only partly overlaps, so each row's
                    // nanosecond timestamp is checked against the window.
                    long ns = long.Parse(row[columnIndexes[StringTable.GetCachedString573()]], CultureInfo.InvariantCulture);
                    if (ns < ToNs(fromUtc) || ns >= ToNs(toUtc))
                    {
                        continue;
                    }

                    var tick = CreateTradeTick(symbol, columnIndexes, row, ns, timestampFilter);
                    // A null tick is dropped rather than yielded.
                    if (tick is null)
                    {
                        continue;
                    }

                    yield return tick;
                }
            }

            // The next gap or segment is measured from the end of this clamped span.
            cursor = toUtc;
        }

        if (cursor < endUtc)
        {
            await foreach (var fallbackTick in readFallback(cursor, endUtc).WithCancellation(ct))
            {
                yield return fallbackTick;
            }
        }
    }
}
