/*
 * Streams stored ticks for one instrument over a time range: each method first loads the
 * partitions covering that range, then enumerates ReadPartitionedTicks, yielding each tick as it
 * arrives. ReadAsync passes a fallback that returns no ticks, so ranges without a selected
 * partition produce nothing, while ReadWithFallbackAsync takes the caller's fallback for those
 * ranges.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    /// <summary>
    /// The EnumeratorCancellation attribute lets a token given through WithCancellation reach the
    /// loading and reading steps.
    /// </summary>
    public static async IAsyncEnumerable<Tick> ReadAsync(string dataRoot, Symbol instrument,
        DateTime startTime, DateTime endTime,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        TickReplayTimestampFilter? timestampFilter = null)
    {
        // All partition loading finishes before the first tick is yielded.
        var partitions = await LoadPartitionsAsync(dataRoot, instrument.Ticker, startTime, endTime, cancellationToken)
            .ConfigureAwait(false);

        await foreach (var tick in ReadPartitionedTicks(partitions, instrument, startTime, endTime,
                           static (_, _) => AsyncEnumerable.Empty<Tick>(), cancellationToken, timestampFilter))
        {
            yield return tick;
        }
    }

    /// <summary>
    /// Reads archived trades over [startTime, endExclusive); ranges no partition selects are read
    /// from <paramref name="fallback"/>.
    /// </summary>
    public static async IAsyncEnumerable<Tick> ReadWithFallbackAsync(string root, Symbol instrument,
        DateTime startTime, DateTime endExclusive, Func<DateTime, DateTime, IAsyncEnumerable<Tick>> fallback,
        [EnumeratorCancellation] CancellationToken cancellationToken, TickReplayTimestampFilter? timestampFilter)
    {
        var partitions = await LoadPartitionsAsync(root, instrument.Ticker, startTime, endExclusive, cancellationToken)
            .ConfigureAwait(false);
        await foreach (var tick in ReadPartitionedTicks(partitions, instrument, startTime, endExclusive,
                           fallback, cancellationToken, timestampFilter!))
        {
            yield return tick;
        }
    }
}
